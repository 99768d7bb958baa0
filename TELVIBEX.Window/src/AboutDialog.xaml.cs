using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Window;

namespace TELVIBEX.Window
{
    public partial class AboutDialog : Dialog
    {
        internal const string DisplayCompanyName = "Contoso Ltd.";
        public string? ProductName => "SOLROVIA";
        public string? ProductSubtitle => Tr.T("About_ProductSubtitle");
        public string? CompanyName => DisplayCompanyName;
        public string? CheckForUpdatesText => Tr.T("Ver_CheckForUpdate_DisplayName");
        public string ContactWebsite => "http://contoso.example/";
        public string ContactPhone => "555-0100";
        public string ContactEmail => "contact@contoso.example";
        public string? Version => FormatVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
        internal static string FormatVersion(Version version) => version.ToString(4);
        public string? PlatformInfo => Environment.Is64BitProcess ? @"Windows x64" : @"Windows x86";
        public string? Copyright => System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyCopyrightAttribute>()?.Copyright?.Replace("TELVIBEX", "SOLROVIA").Replace("XD|2D", "SOLROVIA") ?? "Copyright (c) 2026 SOLROVIA. All rights reserved.";
        public string? OcctVersion => $@"{TELVIBEX.Occt.Helper.Version.Major}.{TELVIBEX.Occt.Helper.Version.Minor}.{TELVIBEX.Occt.Helper.Version.Maintenance}  {TELVIBEX.Occt.Helper.Version.Development}";

        public AboutDialog() : base()
        {
            InitializeComponent();
            // InitializeComponent must run first so BrandLogo exists; any non-ImageSource value
            // keeps the logo set in XAML.
            if (Branding.Logo is ImageSource logo) BrandLogo.Source = logo;
        }

        private void _Website_Click(object sender, RoutedEventArgs e)
            => Process.Start(new ProcessStartInfo(ContactWebsite) { UseShellExecute = true });

        private void _Email_Click(object sender, RoutedEventArgs e)
            => Process.Start(new ProcessStartInfo("mailto:" + ContactEmail) { UseShellExecute = true });
    }
}
