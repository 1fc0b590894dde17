/*
 * A button derived from HeadMenuBtn that adds bindable Text and CornerRadius dependency properties
 * and replaces the click handling with an empty override. Each property has a change callback that
 * writes the new value back through its CLR wrapper. Text defaults to null, and CornerRadius
 * defaults to zero radii.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DockManger.View.CommonControl
{
    // 自定义的按钮.
    public class TextBtn : HeadMenuBtn
    {
        #region 构造函数.
        public TextBtn()
        {
            // nothing to do.
        }
        #endregion

        #region 公开属性.
        /// <summary>
        /// 按钮显示文字.
        /// </summary>
        public String Text
        {
            // XAML and bindings call GetValue and SetValue directly, so logic added to this
            // wrapper would not run for them.
            get { return (String)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// 按钮圆角半径.
        /// </summary>
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
        #endregion

        #region 依赖属性.
        /// <summary>
        /// 按钮显示文字的依赖属性
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBtn),
            new FrameworkPropertyMetadata(null, OnTextChanged));

        /// <summary>
        /// 按钮圆角属性的依赖属性
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(TextBtn),
            new FrameworkPropertyMetadata(default(CornerRadius), OnCornerRadiusChanged));
        #endregion

        #region 依赖属性变更.

        /// <summary>
        /// The value is already stored when this runs, and writing the same value again raises no
        /// further change, so the callback does not recurse.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBtn).Text = ((string)e.NewValue);
        }

        private static void OnCornerRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBtn).CornerRadius = (CornerRadius)e.NewValue;
        }
        #endregion

        #region 重写的函数.
        /// <summary>
        /// This override does not call the base ClickHandler, so the base behaviour is skipped for
        /// this button.
        /// </summary>
        protected override void ClickHandler(object sender, RoutedEventArgs e)
        {
            // do nothing.
        }
        #endregion

    }
}
