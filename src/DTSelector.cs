/*
 * Maps a State value to a data template. Loading selects the resource keyed LoadingTemplate and
 * LoadComplete selects ToolDetailsTemplate. Any other item, including LoadFailed, null or a
 * non-State object, goes to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace ToolBox
{
    public class DTSelector : DataTemplateSelector
    {


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as ContentPresenter;
            
            // Both lookups walk the presenter's resource chain. A missing key yields null, and the
            // cast then returns no template.
            var loadingTemplate = element.TryFindResource("LoadingTemplate");
            var toolDetailsTemplate = element.TryFindResource("ToolDetailsTemplate");
            if(item != null)
            {
                if(item is State)
                {
                    switch((State)item)
                    {
                        case State.Loading:
                            return (DataTemplate)loadingTemplate;
                        case State.LoadComplete:
                            return (DataTemplate)toolDetailsTemplate;
                    }
                }
            }
            return base.SelectTemplate(item, container);
        }
    }
}
