/*
 * A WPF combo box that carries a bindable IsModified flag, defaults to false, and gets its own
 * default style key so a theme can style it apart from plain combo boxes.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace TruckPluginTemplate
{
    public class ConfigComboBox : ComboBox
    {
        public static readonly DependencyProperty IsModifiedProperty = DependencyProperty.Register(
            nameof(IsModified), 
            typeof(bool),
            typeof(ConfigComboBox),
            new PropertyMetadata(false));

        static ConfigComboBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ConfigComboBox), new FrameworkPropertyMetadata(typeof(ConfigComboBox)));
        }
        
        public bool IsModified
        {
            get => (bool)GetValue(IsModifiedProperty);
            set => SetValue(IsModifiedProperty, value);
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            // Reset notifications stop here, so clearing or swapping the whole item collection
            // skips the base handling, while adds, removes and moves still reach it.
            if (e.Action!= NotifyCollectionChangedAction.Reset)
                base.OnItemsChanged(e);
        }
    }
}
