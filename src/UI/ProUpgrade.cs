using System.Diagnostics;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace ElroRia.UI
{
    // ProUpgrade — the single soft-nudge entry point the add-in calls when a Free user reaches
    // for a Pro-only capability. Per-feature copy is centralised in ProUpgradeContent; the
    // "Talk to us" path reuses ContactUsWindow with the feature's contact reason.
    internal static class ProUpgrade
    {
        public static void Show(Window owner, ProFeature feature)
        {
            // Converts a WPF owner into a handle owner; a window with no HWND yet leads to a
            // screen-centred dialog.
            Show(WpfDialogHost.AsWin32Owner(owner), feature);
        }

        // Add-in entry point: dialogs are owned through the WinForms handle.
        public static void Show(WinForms.IWin32Window owner, ProFeature feature)
        {
            var text = ProUpgradeContent.For(feature);

            // Any choice other than the two below, such as closing the prompt, does nothing
            // further.
            switch (ProUpgradeWindow.Show(owner, text.Headline, text.Subhead))
            {
                case ProUpgradeChoice.TalkToUs:
                    // The same owner is passed on so the contact dialog stays above the Excel
                    // window.
                    ContactUsWindow.Show(owner, text.ContactReason, text.ContactMessage);
                    break;

                case ProUpgradeChoice.SendToAdmin:
                    OpenAdminMail();
                    break;
            }
        }

        // Open the user's mail client with a prepared message to their ElroRia admin.
        // Fire-and-forget: if no mail client is registered, fall back to opening the
        // product site.
        private static void OpenAdminMail()
        {
            try
            {
                // UseShellExecute is required for a mailto: or https: target to go to the
                // registered handler and not be run as a file.
                Process.Start(new ProcessStartInfo
                {
                    FileName = ProUpgradeContent.BuildAdminMailto(),
                    UseShellExecute = true,
                });
            }
            catch
            {
                // Falls back to the product site when no mail handler accepts the mailto: link.
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://www.sheet-addin-vendor.example",
                        UseShellExecute = true,
                    });
                }
                catch
                {
                    // No browser or mail client registered; nothing more we can do.
                }
            }
        }
    }
}
