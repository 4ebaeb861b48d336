// Stand-in for the MaterialDesignThemes.Wpf package, which no registry here serves: only the
// PopupBox that the recorder's XAML and code use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// A button that opens its PopupContent in a popup below itself; IsPopupOpen false closes it
    /// and raises Closed.
    /// </summary>
    [ContentProperty("PopupContent")]
    public class PopupBox : ContentControl
    {
        public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register("PopupContent", typeof(object), typeof(PopupBox));
        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(PopupBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => { if (!(bool)e.NewValue) ((PopupBox)d).RaiseEvent(new RoutedEventArgs(ClosedEvent)); }));
        public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent("Closed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PopupBox));

        public object PopupContent
        {
            get { return GetValue(PopupContentProperty); }
            set { SetValue(PopupContentProperty, value); }
        }

        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }

        public event RoutedEventHandler Closed
        {
            add { AddHandler(ClosedEvent, value); }
            remove { RemoveHandler(ClosedEvent, value); }
        }

        public PopupBox()
        {
            // The toggle's content is fixed in this stub, while the library's PopupBox takes it
            // from its ToggleContent property.
            var toggle = new ToggleButton { Content = "\u22EE" };
            var popup = new Popup { PlacementTarget = toggle, StaysOpen = false };
            var host = new ContentControl();
            host.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("PopupContent") { Source = this });
            popup.Child = new Border { Child = host, Background = System.Windows.SystemColors.ControlBrush, BorderThickness = new Thickness(1), BorderBrush = System.Windows.SystemColors.ActiveBorderBrush };
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsPopupOpen") { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay });
            popup.SetBinding(Popup.IsOpenProperty, new System.Windows.Data.Binding("IsPopupOpen") { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay });
            // The stub builds its parts as its own Content instead of a control template, so
            // setting Content from outside drops the toggle and the popup.
            Content = new Grid { Children = { toggle, popup } };
        }
    }
}
