/*
 * Checks the font resolver against the fonts installed on the machine. It also runs the built
 * example program as a separate process and checks its first output line, its exit code and the
 * PDF it writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using HelloWorldLibrary;
using Xunit;

namespace Tests
{
    public class FontAndAppTests
    {
        [Fact]
        public void FontResolver_FindsStyleFilesAndSimulatesMissingStyles()
        {
            var resolver = new SimpleFontResolver();

            // Regular and bold requests for one family must resolve to different files, the bold
            // one with no simulation.
            var regular = resolver.ResolveTypeface("Arial", false, false);
            var bold = resolver.ResolveTypeface("Arial", true, false);
            Assert.NotEqual(regular.FaceName, bold.FaceName);
            Assert.False(bold.MustSimulateBold);
            Assert.NotEmpty(resolver.GetFont(regular.FaceName));
            Assert.NotEmpty(resolver.GetFont(bold.FaceName));

            // This family ships a regular face only.
            var simulated = resolver.ResolveTypeface("DejaVu Math TeX Gyre", true, true);
            // Both styles are missing here, so both are simulated on the family's regular file,
            // the same face a plain request gets.
            Assert.True(simulated.MustSimulateBold);
            Assert.True(simulated.MustSimulateItalic);
            Assert.Equal(resolver.ResolveTypeface("DejaVu Math TeX Gyre", false, false).FaceName, simulated.FaceName);
        }

        [Theory]
        [InlineData("3.1.4", "MeltaRex 3.1.4")]
        [InlineData(null, "MeltaRex 2.0.0")]
        public void Example_PrintsAppVersionAndWritesThePdf(string version, string expectedFirstLine)
        {
            string docx = Docx.Write(Docx.Paragraph("From the example"));
            string pdf = Path.ChangeExtension(docx, ".pdf");
            string exe = Path.Combine(Path.GetDirectoryName(typeof(FontAndAppTests).Assembly.Location), "Example.exe");
            // Under Mono the .exe is started through the mono runtime with its path as the first
            // argument.
            bool onMono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(onMono ? "mono" : exe, $"{(onMono ? $"\"{exe}\" " : "")}\"{docx}\" \"{pdf}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Dropping any inherited value first makes the null case check the default version.
            start.EnvironmentVariables.Remove("INSTALLER_APP_VERSION");
            if (version != null) start.EnvironmentVariables["INSTALLER_APP_VERSION"] = version;

            using (var process = Process.Start(start))
            {
                // The app name and version line is the first thing Main prints.
                string firstLine = process.StandardOutput.ReadLine();
                process.WaitForExit();
                Assert.Equal(expectedFirstLine, firstLine);
                Assert.Equal(0, process.ExitCode);
            }
            Assert.Equal("From the example", Docx.Text(pdf));
        }
    }
}
