/*
 * Holds fixed plugin identity values: names and a folder read from Features, each interned so
 * every read yields the pooled string, plus a constant release number and date.
 */
using MelveVo.Common;
using System;

namespace MelveVo.Plugin.Tax.StripeTax
{
    public static class PluginLog
    {
        public const int ReleaseVersion = 100;

        public static string SystemName { get { return String.Intern(Features.BlueFx); } }
        public static string SystemName2 { get { return String.Intern(Features.Stripe.Id); } }
        public static string SystemName3 { get { return String.Intern(Features.StripeTax.Id); } }
        public static string SystemName2All { get { return String.Intern(Features.Stripe.DashIdStar); } }
        public static string Folder { get { return String.Intern(Features.MelveVoFolder); } }

        /// <summary>
        /// Constructed anew on every read, so no shared field backs it.
        /// </summary>
        public static DateTime NopCommerceReleaseDate { get { return new DateTime(2025, 10, 20); } }
    }
}
