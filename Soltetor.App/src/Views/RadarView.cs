using System.Windows;
using System.Windows.Controls;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Nearby;

namespace Soltetor.App.Views;

/// <summary>
/// The detail pane when nothing is picked: who you are here, and the people nearby. The shell
/// builds it again whenever the nearby list changes, so it takes what it shows once.
/// </summary>
public sealed class RadarView : ContentControl
{
    public RadarView(Profile profile, ChatService chat, NearbyService nearby)
    {
        var me = Ui.Section(null, null, Pages.PersonRow(profile.DisplayName,
            nearby.IsVisible ? "Open for networking: people nearby can see you" : "Not open for networking: people nearby can't see you",
            profile.Photo != null ? chat.Content.File(profile.Photo) : null));

        var peers = nearby.VisiblePeers;
        UIElement people = peers.Count == 0
            ? Ui.Empty("\uE701", "No one nearby yet", "People on the same Wi-Fi or LAN who are open for networking show up here.")
            : Ui.Section("Nearby", null, [.. peers.Select(p =>
            {
                var info = chat.ContactInfo(p.Id);
                var job = string.Join(" · ", new[] { info?.Designation ?? info?.Profession, info?.Company }.Where(x => x is not null));
                // The same as picking them in the sidebar: their chat, or their profile to ask for one.
                return Pages.PersonRow(p.DisplayName, job.Length > 0 ? job : null, chat.PhotoFile(p.Id.Raw),
                    onClick: () => (Window.GetWindow(this) as MainWindow)?.Shell?.Select(new Item.Person(p.Id)));
            })]);

        Content = Ui.Page("Nearby", "People on the same Wi-Fi or LAN.", null, me, people);
    }
}
