using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// A routed command of a view. The handlers are found by name: for a static field CmdXxx of a
    /// view, RegisterBindings binds the view's methods CmdXxx_Execute and CmdXxx_CanExecute.
    /// </summary>
    public class Command : RoutedUICommand
    {
        private Command(string theName, InputGestureCollection theGestures) : base(theName, theName, typeof(Command), theGestures)
        {
        }

        /// <summary>
        /// Creates a command, with a key gesture unless the key is Key.None.
        /// </summary>
        public static Command Create(string theName, ModifierKeys theModifiers, Key theKey)
        {
            var gestures = new InputGestureCollection();
            if (theKey != Key.None)
            {
                gestures.Add(new KeyGesture(theKey, theModifiers));
            }
            return new Command(theName, gestures);
        }

        /// <summary>
        /// Binds every static Command field of the view's class to the view's handlers named after
        /// the field. A command without an _Execute handler is not bound.
        /// </summary>
        public static void RegisterBindings(UIElement theView)
        {
            const BindingFlags handlerFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var viewType = theView.GetType();
            foreach (var field in viewType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            {
                var command = field.GetValue(null) as Command;
                var execute = command != null ? viewType.GetMethod(field.Name + "_Execute", handlerFlags) : null;
                if (execute != null)
                {
                    var binding = new CommandBinding(command, (ExecutedRoutedEventHandler)Delegate.CreateDelegate(typeof(ExecutedRoutedEventHandler), theView, execute));
                    var canExecute = viewType.GetMethod(field.Name + "_CanExecute", handlerFlags);
                    if (canExecute != null)
                    {
                        binding.CanExecute += (CanExecuteRoutedEventHandler)Delegate.CreateDelegate(typeof(CanExecuteRoutedEventHandler), theView, canExecute);
                    }
                    theView.CommandBindings.Add(binding);
                }
            }
        }
    }
}
