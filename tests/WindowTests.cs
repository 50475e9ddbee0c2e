/*
 * Checks the window controls in the loaded scene, then runs Client.exe under mono with commands on
 * its standard input and checks what it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class WindowTests
{
    [Fact]
    public void TitleZoomsPanelSlidesAndResolutionToggles()
    {
        using (var session = new Session())
        {
            session.Run("click MainWindowTitle");
            Assert.Matches(@"  HighLayer\n    MainWindow\n", session.Show());
            session.Run("click MainWindowTitle", "click PanelButton", "click ResolutionButton");
            var shown = session.Show();
            // Clicking the title again returns MainWindow from HighLayer to OriginLayer at these
            // offsets.
            Assert.Matches(@"  OriginLayer\n    MainWindow: position \(0, 0\), offsets \(300, 20\) \(-20, -60\)\n", shown);
            Assert.Contains("SliderPanel: position (-143, 0)", shown);
            Assert.Contains("sprite PanelHiddenIcon", shown);
            Assert.Contains("Screen: 1920x1080, full screen", shown);
            Assert.Contains("ResolutionButton: \"\" icon DownScaleIcon", shown);
            session.Run("click PanelButton", "click ResolutionButton");
            shown = session.Show();
            Assert.Contains("SliderPanel: position (142, 0)", shown);
            // Each click swaps between 1920x1080 full screen and 1280x720 windowed, and the icon
            // with it.
            Assert.Contains("Screen: 1280x720, windowed", shown);
            Assert.Contains("ResolutionButton: \"\" icon UpScaleIcon", shown);
        }
    }

    [Fact]
    public void StartTakesTypedCommandsAndTheFolderDialogThenExitEndsIt()
    {
        var folder = Path.GetTempPath().TrimEnd('/');
        var start = new ProcessStartInfo("mono", "Client.exe")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using (var client = Process.Start(start))
        {
            // Output is read before commands are written so a full pipe cannot block the client.
            var output = client.StandardOutput.ReadToEndAsync();
            // The line after "click OpenFolderSelection" answers the folder dialog; the last
            // "show" comes after ExitButton.
            client.StandardInput.Write($"type RowInput 16\ntoggle SN\nslide WidthSlider 0.5\nclick OpenFolderSelection\n{folder}\nshow\nclick ExitButton\nshow\n");
            client.StandardInput.Flush();
            Assert.True(client.WaitForExit(20000));
            Assert.Contains("Row changed to 16", output.Result);
            // Slider 0.5 logs a width ratio of 0.25, as in DisplayTests.
            Assert.Contains("BoardWidthRatio changed : 0.25", output.Result);
            Assert.Contains("[dialog] ", output.Result);
            Assert.Contains($"SaveFolderPath: \"{folder}\"", output.Result);
            Assert.Contains("SN: on", output.Result);
            // Exactly one part contains "PortDropdown: ", so the scene was shown once and the
            // "show" after ExitButton printed nothing.
            Assert.Single(output.Result.Split(new[] { "Screen:" }, StringSplitOptions.None), part => part.Contains("PortDropdown: "));
        }
    }
}
