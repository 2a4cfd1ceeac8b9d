// Stand-in for AiForms.Effects' AddCommand effect: with On set, a tap on the view runs Command with
// CommandParameter (the command is read at tap time, so a later binding counts). The touch
// feedback properties are kept as set.
using System.Windows.Input;
using Xamarin.Forms;

namespace AiForms.Effects
{
    public static class AddCommand
    {
        public static readonly BindableProperty OnProperty = BindableProperty.CreateAttached("On", typeof(bool), typeof(AddCommand), false, propertyChanged: OnOnChanged);

        public static readonly BindableProperty CommandProperty = BindableProperty.CreateAttached("Command", typeof(ICommand), typeof(AddCommand), null);

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.CreateAttached("CommandParameter", typeof(object), typeof(AddCommand), null);

        public static readonly BindableProperty EffectColorProperty = BindableProperty.CreateAttached("EffectColor", typeof(Color), typeof(AddCommand), Color.Default);

        public static readonly BindableProperty EnableSoundProperty = BindableProperty.CreateAttached("EnableSound", typeof(bool), typeof(AddCommand), false);

        public static readonly BindableProperty EnableRippleProperty = BindableProperty.CreateAttached("EnableRipple", typeof(bool), typeof(AddCommand), false);

        public static bool GetOn(BindableObject view) => (bool)view.GetValue(OnProperty);

        public static ICommand GetCommand(BindableObject view) => (ICommand)view.GetValue(CommandProperty);

        public static object GetCommandParameter(BindableObject view) => view.GetValue(CommandParameterProperty);

        public static Color GetEffectColor(BindableObject view) => (Color)view.GetValue(EffectColorProperty);

        public static bool GetEnableSound(BindableObject view) => (bool)view.GetValue(EnableSoundProperty);

        public static bool GetEnableRipple(BindableObject view) => (bool)view.GetValue(EnableRippleProperty);

        static void OnOnChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is View view) || !(bool)newValue)
                return;
            view.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    var command = GetCommand(view);
                    var parameter = GetCommandParameter(view);
                    if (command != null && command.CanExecute(parameter))
                        command.Execute(parameter);
                })
            });
        }
    }
}
