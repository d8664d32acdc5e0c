/*
 * Runs the first-run screen: the user types a display name, may attach an invitation, and may
 * restore an identity from a phrase before continuing. The paste and restore handlers keep what
 * they gather in _invite and _restoringSeed. OnContinue later hands the invitation to the
 * callback, then creates the account from the name and any restored seed. Continue is enabled only
 * while the name validates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Soltetor.Core.Identity;

namespace Soltetor.App.Views;

/// <summary>
/// First run: choose your display name — or restore an identity phrase.
/// </summary>
public partial class OnboardingView : UserControl
{
    private readonly Account _account;

    /// <summary>The restored seed, if this device was brought onto an existing identity.</summary>
    private byte[]? _restoringSeed;

    /// <summary>An invitation in hand; it is passed on only on continuing.</summary>
    private ContactCard? _invite;
    private readonly System.Action<ContactCard>? _acceptInvite;

    public OnboardingView(Account account, ContactCard? invite = null, System.Action<ContactCard>? acceptInvite = null)
    {
        _account = account;
        _acceptInvite = acceptInvite;
        InitializeComponent();
        // An invitation passed in here is shown the same way as one pasted later.
        if (invite is not null) ShowInvite(invite);
        Loaded += (_, _) => NameBox.Focus();
    }

    public void ShowInvite(ContactCard card)
    {
        _invite = card;
        InviteStatus.Text = $"✓ {card.DisplayName} invited you";
        InviteStatus.Foreground = Ui.Brush("Ok");
        InviteStatus.Visibility = Visibility.Visible;
    }

    private void OnPasteInvite(object sender, RoutedEventArgs e)
    {
        string clip;
        try { clip = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
        catch (System.Exception x) { Log.Error("App", "Couldn't read the clipboard", x); clip = ""; }
        // If the clipboard can't be read, the error is logged and the empty text is searched like
        // any other.
        ContactCard? card = ContactCard.Find(clip);
        if (card is not null) { ShowInvite(card); return; }
        // A paste with no invite drops any invitation shown earlier, so Continue won't pass on a
        // stale card.
        _invite = null;
        InviteStatus.Text = "That isn't a Soltetor invite link";
        InviteStatus.Foreground = Ui.Brush("Danger");
        InviteStatus.Visibility = Visibility.Visible;
    }

    private void OnNameChanged(object sender, TextChangedEventArgs e)
        => ContinueButton.IsEnabled = Profile.ValidatedName(NameBox.Text) is not null;

    private void OnNameKey(object sender, KeyEventArgs e)
    {
        // Return acts as Continue only while the button is enabled, so the keyboard can't submit
        // an invalid name.
        if (e.Key == Key.Return && ContinueButton.IsEnabled) OnContinue(sender, e);
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        _acceptInvite?.Invoke(_invite!);
        // _restoringSeed stays null unless a restore phrase was accepted.
        _account.Create(NameBox.Text, _restoringSeed);
    }

    private void OnRestore(object sender, RoutedEventArgs e)
    {
        byte[]? seed = Dialogs.RestorePhrase(Window.GetWindow(this));
        // Cancelling the dialog keeps any earlier restore.
        if (seed is null) return;
        _restoringSeed = seed;
        Restoring.Text = "✓ Restoring Soltetor ID " + Identity.FromSeed(seed).Id.Display;
        Restoring.Visibility = Visibility.Visible;
        ContinueButton.Content = "Restore";
        // The other paths are no longer relevant once an identity is in hand.
        Alternatives.Visibility = Visibility.Collapsed;
    }

    private void OnLink(object sender, RoutedEventArgs e) => Dialogs.LinkOffer(Window.GetWindow(this), _account);
}
