/*
 * Loads the built Installer.exe from the test output folder and checks two of its embedded
 * resources. One test parses Installer.xaml as XML and checks that each name in Parts exists with
 * the expected WPF element type, plus a few layout rules for the role buttons, step labels and
 * pages. The other checks that the embedded Payload.exe begins with a Windows executable header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

public class InstallerResourcesTests
{
    /// <summary>
    /// Element names must carry the WPF presentation namespace to compare equal, while x:Name lives
    /// in the separate XAML namespace used by Name.
    /// </summary>
    private static readonly XNamespace Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private static readonly XName Name = XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml");

    // Each name that Program.cs looks up with Find<T>, with the T that it asks for.
    private static readonly Dictionary<string, string> Parts = new Dictionary<string, string>
    {
        { "TitleBar", "Border" }, { "SmallLogo", "Image" }, { "Logo", "Image" },
        { "Minimize", "Button" }, { "Close", "Button" }, { "Cancel", "Button" }, { "Install", "Button" }, { "Browse", "Button" },
        { "Step1", "TextBlock" }, { "Step2", "TextBlock" }, { "Step3", "TextBlock" },
        { "Server", "RadioButton" }, { "Terminal", "RadioButton" }, { "Destination", "TextBlock" },
        { "Configuration", "StackPanel" }, { "ProgressPage", "StackPanel" }, { "ProgressDetail", "TextBlock" },
        { "DonePage", "StackPanel" }, { "DoneDetail", "TextBlock" }
    };

    private static Stream Resource(string name)
    {
        Assembly installer = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Installer.exe"));
        Stream stream = installer.GetManifestResourceStream(name);
        // A missing resource fails here with a message instead of a null reference later.
        Assert.True(stream != null, "Installer.exe carries no resource " + name);
        return stream;
    }

    [Fact]
    public void WindowHoldsEveryPartThatTheCodeLooksUp()
    {
        XDocument window;
        using (Stream xaml = Resource("Installer.xaml"))
        {
            window = XDocument.Load(xaml);
        }
        Assert.Equal(Presentation + "Window", window.Root.Name);
        // ToDictionary throws on a repeated x:Name, so duplicate names also fail this test.
        Dictionary<string, XElement> named = window.Descendants().Where(element => element.Attribute(Name) != null).ToDictionary(element => element.Attribute(Name).Value);
        foreach (KeyValuePair<string, string> part in Parts)
        {
            Assert.True(named.ContainsKey(part.Key), "missing " + part.Key);
            Assert.Equal(Presentation + part.Value, named[part.Key].Name);
        }
        foreach (string role in new[] { "Server", "Terminal" })
        {
            // Single requires each role button to have exactly one child element.
            XElement content = named[role].Elements().Single();
            Assert.Equal(Presentation + "StackPanel", content.Name);
            Assert.Equal(Presentation + "TextBlock", content.Elements().First().Name);
        }
        foreach (string step in new[] { "Step1", "Step2", "Step3" })
        {
            Assert.Equal(Presentation + "StackPanel", named[step].Parent.Name);
        }
        foreach (string page in new[] { "ProgressPage", "DonePage" })
        {
            // The string cast gives null for an absent attribute, so both pages must declare
            // Visibility="Collapsed" explicitly.
            Assert.Equal("Collapsed", (string)named[page].Attribute("Visibility"));
        }
    }

    [Fact]
    public void InstallerCarriesTheSetupPackageAsAWindowsProgram()
    {
        using (Stream payload = Resource("Payload.exe"))
        {
            // ReadByte returns an int, compared with the character code; 'M' then 'Z' open every
            // DOS/PE executable.
            Assert.Equal('M', payload.ReadByte());
            Assert.Equal('Z', payload.ReadByte());
        }
    }
}
