/*
 * Routed event arguments that carry an event kind, an optional data object and a settable Result
 * flag, which starts as true.
 */
using System.Windows;

namespace FBRecorderUI
{
    // RoutedEvent > RoutedEventArgs example from https://docs.microsoft.com/en-us/dotnet/framework/wpf/events/how-to-create-a-custom-routed-event
    public class FBWindowEventArgs : RoutedEventArgs
    {
        public FBWindowEventKind Kind { get; private set; }
        public bool Result { get; set; }
        public object Data { get; set; }

        public FBWindowEventArgs(RoutedEvent id, FBWindowEventKind kind, object data = null)
            : base(id)
        {
            Kind = kind;
            Result = true;
            Data = data;
        }
    }
}
