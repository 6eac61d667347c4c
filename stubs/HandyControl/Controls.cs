/*
 * Stand-in for HandyControl (not served here): the hc:TextBox and hc:PasswordBox that the login
 * form uses, under the XAML namespace it names. TextBox is WPF's own; PasswordBox wraps WPF's
 * sealed PasswordBox and mirrors what is typed into a bindable Password property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    public class TextBox : System.Windows.Controls.TextBox
    {
    }

    public class PasswordBox : Decorator
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
            nameof(Password), typeof(string), typeof(PasswordBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        private readonly System.Windows.Controls.PasswordBox _box = new System.Windows.Controls.PasswordBox();

        public PasswordBox()
        {
            Child = _box;
            _box.PasswordChanged += (sender, e) => Password = _box.Password;
        }

        public string Password
        {
            get => (string)GetValue(PasswordProperty);
            set => SetValue(PasswordProperty, value);
        }

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = ((PasswordBox)d)._box;
            if (box.Password != (string)e.NewValue)
                box.Password = (string)e.NewValue ?? string.Empty;
        }
    }
}
