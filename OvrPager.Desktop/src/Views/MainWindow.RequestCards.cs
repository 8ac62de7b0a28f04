/*
 * Builds one contact-request card as a control tree in code: a bordered three-column grid holding
 * an avatar, a details column and a row of action buttons. Every text and fill is bound by
 * property name to the card's data context, so the same tree works for whichever request it is
 * given. The buttons take their commands from the enclosing ItemsControl's context and pass the
 * request's key as the parameter. A separate helper returns a fixed two-by-two grid panel for
 * laying the cards out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace OvrPager.Desktop.Views;

public partial class MainWindow : Window
{
    private Control BuildRequestCard()
    {
        var card = new Border
        {
            Background = (IBrush?)this.FindResource("PanelInk"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            BorderBrush = (IBrush?)this.FindResource("Outline"),
            BorderThickness = new Thickness(1)
        };

        // Column 0 sizes to the avatar, column 1 takes whatever width is left for the text, and
        // column 2 sizes to the buttons.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        card.Child = layout;

        // A Grid lets the circle and the initials share one cell, so the centred initials sit on
        // top of the fixed 38 by 38 circle.
        var avatar = new Grid { Width = 38, Height = 38, Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(avatar, 0);
        layout.Children.Add(avatar);

        var avatarCircle = new Ellipse();
        // The indexer with ! attaches a binding to the property, so the fill comes from the data
        // context's AvatarBrush.
        avatarCircle[!Shape.FillProperty] = new Binding("AvatarBrush");
        avatarCircle.Stroke = (IBrush?)this.FindResource("Outline");
        avatarCircle.StrokeThickness = 2;
        avatar.Children.Add(avatarCircle);

        var initials = new TextBlock();
        initials[!TextBlock.TextProperty] = new Binding("Initials");
        initials.Foreground = Brushes.White;
        initials.FontWeight = FontWeight.Bold;
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        avatar.Children.Add(initials);

        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(details, 1);
        layout.Children.Add(details);

        var claimLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        details.Children.Add(claimLine);

        claimLine.Children.Add(new TextBlock
        {
            Text = "claims to be",
            Foreground = (IBrush?)this.FindResource("CreamDim")
        });

        var claimedName = new TextBlock();
        claimedName[!TextBlock.TextProperty] = new Binding("ClaimedName");
        claimedName.FontWeight = FontWeight.SemiBold;
        claimedName.Foreground = (IBrush?)this.FindResource("Cream");
        claimLine.Children.Add(claimedName);

        var action = new TextBlock();
        action[!TextBlock.TextProperty] = new Binding("Action");
        action.Foreground = (IBrush?)this.FindResource("CreamDim");
        claimLine.Children.Add(action);

        var fingerprint = new TextBlock
        {
            Foreground = (IBrush?)this.FindResource("Cyan"),
            FontFamily = (FontFamily?)this.FindResource("PixelFont") ?? FontFamily.Default,
            FontSize = 9
        };
        // A fingerprint of "AB12" is shown as "key AB12 — verify out of band".
        fingerprint[!TextBlock.TextProperty] = new Binding("Fingerprint") { StringFormat = "key {0} — verify out of band" };
        details.Children.Add(fingerprint);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 2);
        layout.Children.Add(actions);

        actions.Children.Add(RequestButton("ACCEPT", "accent-green", "AcceptCommand"));
        // Passing null leaves IGNORE with no accent class.
        actions.Children.Add(RequestButton("IGNORE", null, "IgnoreCommand"));
        actions.Children.Add(RequestButton("BLOCK", "accent-amber", "BlockCommand"));

        return card;
    }

    private static Button RequestButton(string content, string? accentClass, string commandName)
    {
        var button = new Button { Content = content };
        if (accentClass != null)
        {
            button.Classes.Add(accentClass);
        }
        // The source is the nearest ItemsControl ancestor, so all cards share one command object
        // from the list's context, not the card's. For "BlockCommand" the path is
        // "DataContext.BlockCommand" on that ancestor.
        button[!Button.CommandProperty] = new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        };
        // The command receives the card's PublicKeyB64, which tells it which request the button
        // belongs to.
        button[!Button.CommandParameterProperty] = new Binding("PublicKeyB64");
        return button;
    }

    private static Panel BuildRequestGridPanel()
    {
        var panel = new UniformGrid();
        // Template priority lets a local value set later override these counts.
        panel.SetValue(UniformGrid.RowsProperty, 2, BindingPriority.Template);
        panel.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
        return panel;
    }
}
