/*
 * Menu button that keeps a single selection among its siblings. Each click walks the parent
 * panel's children, sets IsSelected to true on this button and to false on every other
 * HeadMenuBtn.
 */
using System.Windows;
using System.Windows.Controls;

namespace DockManger.View.CommonControl
{
    /// <summary>
    /// A button of the left menu: a click marks it selected and its sibling menu buttons not.
    /// </summary>
    public class HeadMenuBtn : Button
    {
        public HeadMenuBtn()
        {
            Click += ClickHandler;
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// A registered dependency property, false by default, so styles and triggers can bind to
        /// it.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(HeadMenuBtn), new FrameworkPropertyMetadata(false));

        protected virtual void ClickHandler(object sender, RoutedEventArgs e)
        {
            // A button whose Parent is not a Panel changes nothing on click, not even its own
            // IsSelected.
            if (Parent is Panel panel)
            {
                foreach (var child in panel.Children)
                {
                    if (child is HeadMenuBtn button)
                    {
                        button.IsSelected = button == this;
                    }
                }
            }
        }
    }
}
