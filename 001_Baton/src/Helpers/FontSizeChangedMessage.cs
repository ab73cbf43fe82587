/*
 * Messenger message carrying a newly chosen font size as its value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Baton.Helpers;

public class FontSizeChangedMessage : ValueChangedMessage<double>
{
    public FontSizeChangedMessage(double value) : base(value)
    {
    }
}
