using System;

namespace ElroRia.UI
{
    // ProUpgradeText — the message for one Pro-gated feature (headline/subhead copy plus
    // the email-us pre-fill), consumed by the Pro-upgrade prompt.
    internal sealed class ProUpgradeText
    {
        public string Headline { get; set; }
        public string Subhead { get; set; }
        public string ContactReason { get; set; }
        public string ContactMessage { get; set; }
    }

    // ProUpgradeContent — single source of truth for Pro-gated feature copy. Free add-ins
    // show a soft nudge via ProUpgradeWindow using the text built here.
    internal static class ProUpgradeContent
    {
        /// <summary>
        /// Every feature uses this one reason, so ContactUsWindow sees a single category for all
        /// Pro enquiries.
        /// </summary>
        public const string ContactReason = "Pro enquiry";

        /// <summary>
        /// Any ProFeature without its own case, including values added later, gets the generic
        /// team-tool copy.
        /// </summary>
        public static ProUpgradeText For(ProFeature feature)
        {
            switch (feature)
            {
                case ProFeature.ManageAccess:
                    return new ProUpgradeText
                    {
                        Headline = "Manage Access is built for teams",
                        Subhead = "Free keeps everyone's edits flowing. Pro lets you control who configures and who just edits, for everyone in your company.",
                        ContactReason = ContactReason,
                        ContactMessage = "I'd like to learn about ElroRia Pro (interested in: Manage Access).",
                    };
                // Each ContactMessage names the feature so the enquiry shows which gate the user
                // hit.
                case ProFeature.ValidationDesigner:
                    return new ProUpgradeText
                    {
                        Headline = "Author your own validation rules",
                        Subhead = "Free enforces the rules already set. Pro lets your team create and edit them, so data quality is yours to define.",
                        ContactReason = ContactReason,
                        ContactMessage = "I'd like to learn about ElroRia Pro (interested in: Validation Designer).",
                    };
                // The generic copy lists every Pro benefit, since no single feature can be
                // highlighted here.
                default:
                    return new ProUpgradeText
                    {
                        Headline = "Make ElroRia a team tool",
                        Subhead = "You're getting the most out of Free. Pro adds access control, validation authoring, and your own branding for everyone in your company.",
                        ContactReason = ContactReason,
                        ContactMessage = "I'd like to learn about ElroRia Pro for our team.",
                    };
            }
        }

        // The benefits shown on the upgrade prompt — common to every Pro-gated feature.
        public static readonly string[] Benefits = new[]
        {
            "Role-based access: Configurator vs User",
            "Author & edit your own validation rules",
            "Your company's branding, not ours",
            "Priority support, no fair-usage limits",
        };

        // The mailto: the user can send as-is to their ElroRia admin; carries no
        // email address. Tells the admin the org is on the free plan so they know it is an
        // upgrade ask and see the link. Escaped for a Process.Start URL argument.
        public static string BuildAdminMailto()
        {
            // The subject is kept short and encoded on its own so the ampersand-separated query
            // parts are not broken.
            const string subject = "ElroRia Pro for our team";
            const string body = "Hi,\r\n\r\nWe're using ElroRia (the Excel add-in) on the free plan. "
                + "Pro adds role-based access, validation-rule authoring, and our own branding for the "
                + "whole team. Can we look at upgrading?\r\n\r\nMore: https://www.sheet-addin-vendor.example\r\n";

            // The address is left empty so the user picks the recipient; EscapeDataString encodes
            // spaces and CR/LF pairs so the line breaks in the body survive.
            return "mailto:?subject=" + Uri.EscapeDataString(subject)
                   + "&body=" + Uri.EscapeDataString(body);
        }
    }
}
