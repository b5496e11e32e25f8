// Stand-in for WPF's System.Windows.MessageBox (PresentationFramework), which is Windows-only and not
// available here. The message goes to Rhino's command line and a question's answer is read as a typed
// line from Console.In (y/yes/ok, n/no, c/cancel); end of input counts as No, or Cancel where Cancel is offered.
using System;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) => Show(messageBoxText, null, MessageBoxButton.OK);

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var text = string.IsNullOrEmpty(caption) ? messageBoxText : $"{caption}: {messageBoxText}";
            switch (button)
            {
                case MessageBoxButton.OK:
                    Write(text);
                    return MessageBoxResult.OK;
                case MessageBoxButton.OKCancel:
                    Write(text + " (OK/Cancel)");
                    return Ask(MessageBoxResult.OK, MessageBoxResult.Cancel, MessageBoxResult.Cancel);
                case MessageBoxButton.YesNoCancel:
                    Write(text + " (Yes/No/Cancel)");
                    return Ask(MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel);
                default:
                    Write(text + " (Yes/No)");
                    return Ask(MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.No);
            }
        }

        static void Write(string line) => Rhino.RhinoApp.WriteLine(line);

        // Reads lines until one is an answer: y/yes/ok accept, n/no decline, c/cancel cancel (declines
        // where Cancel is not offered); a null line (end of input) gives onEnd.
        static MessageBoxResult Ask(MessageBoxResult accept, MessageBoxResult decline, MessageBoxResult onEnd)
        {
            while (true)
            {
                var line = Console.In.ReadLine();
                if (line == null)
                    return onEnd;
                switch (line.Trim().ToLowerInvariant())
                {
                    case "y":
                    case "yes":
                    case "ok":
                        return accept;
                    case "n":
                    case "no":
                        return decline;
                    case "c":
                    case "cancel":
                        return onEnd;
                }
                Write(accept == MessageBoxResult.OK ? "Please answer OK or Cancel." : "Please answer Yes or No.");
            }
        }
    }
}
