namespace System.Windows.Controls.Extensions
{
    internal static class MessageBoxButtonsExtension
    {
        // Returns the standardize MessageBoxResult. This is required because if a user closes a message box using the X button at the edge of the window,
        // no button click is registered.
        public static MessageBoxResult ProcessButtonWindowClosed(this MessageBoxButton defaultButton, MessageBoxResult boxResult)
        {
            switch (defaultButton)
            {
                case MessageBoxButton.OK:
                    // as the user can not other click OK, click interpreted as OK
                    return MessageBoxResult.OK;
                case MessageBoxButton.OKCancel:
                    // if 'Cancel' is not clicked treat this as an 'OK'.
                    if (boxResult != MessageBoxResult.Cancel)
                    {
                        return MessageBoxResult.OK;
                    }
                    break;
                case MessageBoxButton.YesNo:
                    // if 'No' is not clicked treat this as an 'Yes'.
                    if (boxResult != MessageBoxResult.No)
                    {
                        return MessageBoxResult.Yes;
                    }
                    break;
                case MessageBoxButton.YesNoCancel:
                    // if 'No' or 'Cancel' is not clicked treat this as an 'Yes'.
                    if (boxResult != MessageBoxResult.No && boxResult != MessageBoxResult.Cancel)
                    {
                        // Any result other than No or Cancel, such as None, becomes Yes.
                        return MessageBoxResult.Yes;
                    }
                    break;
            }
            // Reached for an explicit Cancel or No, or for a button set not matched above; the
            // result then passes through unchanged.
            return boxResult;
        }

        // Returns a result number relative to the default button choice.
        // For MessageBoxButton.OK the result code is always Cancel, otherwise the result itself is returned.
        public static int ConvertToStandardResult(this MessageBoxResult result, MessageBoxButton button)
        {
            if (button == MessageBoxButton.OK)
            {
                // Any result, OK included, maps to Cancel's numeric code, so an OK-only box gives
                // callers the same number whether clicked or closed.
                return (int)MessageBoxResult.Cancel;
            }
            else
            {
                return (int)result;
            }
        }
    }
}
