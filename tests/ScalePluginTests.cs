/*
 * Captures console output while the plug-in is created and disposed. The stub host refuses every
 * licence, so the output must show the warning for module 21024301 and the shutdown request, and
 * no successful registration.
 */
using System;
using System.IO;
using Xunit;

namespace Resto.Front.Api.MassaScalesPlugin.Tests
{
    public class ScalePluginTests
    {
        [Fact]
        public void LicenceRefusalIsLoggedAndPluginShutsDown()
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                var plugin = new ScalePlugin();
                plugin.Dispose();
            }
            finally
            {
                // Restoring in finally keeps later tests writing to the real console even if the
                // plug-in throws.
                Console.SetOut(console);
            }

            Assert.Contains("WARN License for module 21024301", output.ToString());
            Assert.Contains("Plug-in asked to be shut down.", output.ToString());
            Assert.DoesNotContain("successfully registered", output.ToString());
        }
    }
}
