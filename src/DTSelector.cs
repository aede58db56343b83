using System.Windows;
using System.Windows.Controls;

namespace ToolBox
{
    public class DTSelector : DataTemplateSelector
    {


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as ContentPresenter;
            
            var template1 = element.TryFindResource("LoadingTemplate");
            var template2 = element.TryFindResource("ToolDetailsTemplate");
            if(item != null)
            {
                if(item is State)
                {
                    switch((State)item)
                    {
                        case State.Loading:
                            return (DataTemplate)template1;
                        case State.LoadComplete:
                            return (DataTemplate)template2;
                    }
                }
            }
            return base.SelectTemplate(item, container);
        }
    }
}
