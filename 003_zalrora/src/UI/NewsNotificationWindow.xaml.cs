/*
 * A notification card that fills its title, message, optional icon and optional action button from
 * SetNewsContent, then only raises ActionClicked or CloseClicked when a button is pressed. It
 * opens no link itself: the action link is kept in ActionUrl for whichever host handles
 * ActionClicked to read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Serilog;

namespace zalrora.UI;

public partial class NewsNotificationWindow : UserControl
{
    string actionUrl = string.Empty;

    public event EventHandler? ActionClicked;
    public event EventHandler? CloseClicked;

    public NewsNotificationWindow()
    {
        InitializeComponent();
    }

    public string ActionUrl
    {
        get => actionUrl;
        set => actionUrl = value;
    }

    public void SetNewsContent(string title, string message, string? iconUrl = null, string? actionUrl = null, string? actionButtonText = "Learn More")
    {
        TitleText.Text = title;
        MessageText.Text = message;
        // A null link becomes an empty string, so ActionUrl is never null after this call.
        this.ActionUrl = actionUrl ?? string.Empty;

        // Load icon if provided
        if (!string.IsNullOrEmpty(iconUrl))
        {
            // If building the Uri or BitmapImage throws, for example on a malformed string, the
            // error is logged and the card is laid out as if no icon were given.
            try
            {
                IconImage.Source = new BitmapImage(new Uri(iconUrl, UriKind.RelativeOrAbsolute));
                IconImage.Visibility = Visibility.Visible;
                // With an icon the message keeps to one column; without one it spans two, taking
                // the space the icon would use.
                Grid.SetColumnSpan(MessageText, 1);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load news icon from URL: {IconUrl}", iconUrl);
                IconImage.Visibility = Visibility.Collapsed;
                Grid.SetColumnSpan(MessageText, 2);
            }
        }
        else
        {
            IconImage.Visibility = Visibility.Collapsed;
            Grid.SetColumnSpan(MessageText, 2);
        }

        // Show/hide action button based on whether there's an action URL
        if (!string.IsNullOrEmpty(actionUrl))
        {
            // actionButtonText may be null, which leaves the button with no caption.
            ActionButton.Content = actionButtonText;
            ActionButton.Visibility = Visibility.Visible;
        }
        else
        {
            ActionButton.Visibility = Visibility.Collapsed;
        }
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        // With no subscriber the click does nothing.
        ActionClicked?.Invoke(this, EventArgs.Empty);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseClicked?.Invoke(this, EventArgs.Empty);
    }
}
