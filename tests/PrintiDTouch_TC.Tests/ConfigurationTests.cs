/*
 * Saves TCConfiguration to its JSON file and loads it back, and checks the defaults Load sets when
 * no file exists.
 */
using System;
using System.IO;
using Xunit;

namespace PrintiDTouch_TC.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Same path TCConfiguration builds, so the tests can delete the saved file.
        /// </summary>
        static string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TCConfiguration.json");

        [Fact]
        public void SaveThenLoadBringsBackRowsAndOptions()
        {
            // Load resets the rows and options first, so only the two rows added next are saved.
            TCConfiguration.Load();
            TCConfiguration.thinClients.Add(new ThinClient("127.0.0.2", "C:\\PDV\\pdv.exe"));
            TCConfiguration.thinClients.Add(new ThinClient("127.0.0.3", "C:\\PDV2\\pdv.exe"));
            TCConfiguration.WindowName = "Caixa";
            TCConfiguration.ColorBits = 16;
            TCConfiguration.Save();

            TCConfiguration.Load();
            // Deleted before the asserts, so a failing assert still leaves no file behind.
            File.Delete(file);
            Assert.Equal(2, TCConfiguration.thinClients.Count);
            Assert.Equal("127.0.0.3", TCConfiguration.thinClients[1].IP);
            Assert.Equal("C:\\PDV2\\pdv.exe", TCConfiguration.thinClients[1].SWPath);
            Assert.Equal("Caixa", TCConfiguration.WindowName);
            Assert.Equal(16, TCConfiguration.ColorBits);
        }

        [Fact]
        public void LoadWithoutFileGivesTheDefaults()
        {
            // File.Delete does nothing when the file is absent, so this works either way.
            File.Delete(file);
            TCConfiguration.Load();
            Assert.Empty(TCConfiguration.thinClients);
            Assert.Equal("", TCConfiguration.WindowName);
            Assert.Equal(32, TCConfiguration.ColorBits);
        }
    }
}
