/*
 * Checks the configuration rules without watching any folder. It covers ConfigStore writing
 * defaults and reading back what it saved, and the clamping and key compatibility applied on load.
 * It also covers how IniFile parses a file and the messages of SyncPair.Validate. The file tests
 * work inside a Sandbox and write raw INI text with File.WriteAllText when they need it.
 */
using System.IO;
using SyneFen.Models;
using SyneFen.Services;
using Xunit;

namespace SyneFen.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ConfigStoreWritesDefaultsForAMissingFileAndReadsBackWhatItSaves()
        {
            using (Sandbox box = new Sandbox())
            {
                ConfigStore store = new ConfigStore(box.IniPath);
                // The INI does not exist yet, so LoadOrCreate returns defaults and writes the
                // file.
                AppConfig config = store.LoadOrCreate();
                Assert.True(File.Exists(box.IniPath));
                Assert.Empty(config.Pairs);
                Assert.Equal(500, config.DebounceMs);

                config.SyncOnStartup = false;
                config.CopyOpenFiles = true;
                config.WatchdogIntervalSec = 30;
                config.Pairs.Add(new SyncPair { Name = "N", SourcePath = box.Source, DestinationPath = box.Destination, Filter = "*.xml;*.pdf", ExcludeFilter = "*.tmp", SyncDeletes = true, Enabled = false });
                store.Save(config);
                AppConfig loaded = store.LoadOrCreate();

                Assert.False(loaded.SyncOnStartup);
                Assert.True(loaded.CopyOpenFiles);
                Assert.Equal(30, loaded.WatchdogIntervalSec);
                SyncPair pair = Assert.Single(loaded.Pairs);
                // The Id is saved too, so a pair keeps its identity across a save and a load.
                Assert.Equal(config.Pairs[0].Id, pair.Id);
                Assert.Equal("*.xml;*.pdf", pair.Filter);
                Assert.Equal("*.tmp", pair.ExcludeFilter);
                Assert.True(pair.SyncDeletes);
                Assert.False(pair.Enabled);
            }
        }

        [Fact]
        public void ConfigStoreClampsNumbersReadsTheOldFiltroKeyAndDropsEmptyPairs()
        {
            using (Sandbox box = new Sandbox())
            {
                // Worked cases: debounce 10 rises to 50, retries 999 fall to 50, and the delay abc
                // cannot be parsed and becomes the default 500. Watchdog 1 rises to 2. Par1 has
                // only the old Filtro key, which is still read, while Par3 has both keys and
                // FiltroInclusao wins. Par2 has neither Origem nor Destino and is dropped; Par3,
                // with only Origem, is kept.
                File.WriteAllText(box.IniPath, "[Geral]\nIntervaloDebounceMs=10\nTentativasCopia=999\nAtrasoTentativaMs=abc\nIntervaloWatchdogSeg=1\n"
                    + "[Par1]\nOrigem=C\nDestino=D\nFiltro=*.old\n[Par2]\nNome=vazio\n[Par3]\nOrigem=E\nFiltro=*.old\nFiltroInclusao=*.new\n");
                AppConfig config = new ConfigStore(box.IniPath).LoadOrCreate();
                Assert.Equal(50, config.DebounceMs);
                Assert.Equal(50, config.CopyRetries);
                Assert.Equal(500, config.RetryDelayMs);
                Assert.Equal(2, config.WatchdogIntervalSec);
                Assert.Equal(2, config.Pairs.Count);
                Assert.Equal("*.old", config.Pairs[0].Filter);
                Assert.Equal("*.new", config.Pairs[1].Filter);
            }
        }

        [Fact]
        public void IniFileParsesCommentsSeparatorsSectionsAndBooleanWords()
        {
            using (Sandbox box = new Sandbox())
            {
                // solta comes before any section and belongs to none, and lines starting with ; or
                // # are comments. Only the first = splits a line, so url keeps a=b. [a] merges
                // into [A], where the key EXTRA is found case-insensitively.
                File.WriteAllText(box.IniPath, "solta=1\n[A]\n; c=1\n# d=1\nfiltro=*.xml;*.pdf\nurl=a=b\n= sem chave\n"
                    + "s=sim\nn=não\nt=TRUE\nz=0\nerrado=talvez\n[a]\nextra=2\n");
                IniFile ini = new IniFile();
                ini.Load(box.IniPath);
                Assert.Equal(new[] { "A" }, ini.GetSections());
                Assert.Equal("*.xml;*.pdf", ini.GetValue("A", "filtro", null));
                Assert.Equal("a=b", ini.GetValue("A", "url", null));
                Assert.Equal("2", ini.GetValue("A", "EXTRA", null));
                Assert.Null(ini.GetValue("A", "solta", null));
                Assert.Null(ini.GetValue("A", "; c", null));
                Assert.Null(ini.GetValue("A", "# d", null));
                // sim and TRUE read as true, não and 0 as false, and an unknown word such as
                // talvez returns the default passed in.
                Assert.True(ini.GetBool("A", "s", false));
                Assert.False(ini.GetBool("A", "n", true));
                Assert.True(ini.GetBool("A", "t", false));
                Assert.False(ini.GetBool("A", "z", true));
                Assert.True(ini.GetBool("A", "errado", true));
                Assert.False(ini.GetBool("A", "errado", false));
            }
        }

        /// <summary>
        /// The rows are an empty source, a blank destination, and the same folder despite case and
        /// a trailing slash. Next comes a destination inside the source, rejected only with
        /// subfolders on. Last is /Data2, which shares the prefix but is not inside /Data.
        /// </summary>
        [Theory]
        [InlineData("", "/d", true, "O caminho de origem deve ser informado.")]
        [InlineData("/s", " ", true, "O caminho de destino deve ser informado.")]
        [InlineData("/Data", "/data/", true, "A origem e o destino não podem ser a mesma pasta.")]
        [InlineData("/Data", "/Data/copia", true, "Com subpastas habilitadas, o destino não pode ficar dentro da pasta de origem (causaria loop infinito).")]
        [InlineData("/Data", "/Data/copia", false, null)]
        [InlineData("/Data", "/Data2", true, null)]
        public void ValidateRejectsMissingSameAndNestedFolders(string source, string destination, bool subfolders, string expected)
        {
            SyncPair pair = new SyncPair { SourcePath = source, DestinationPath = destination, IncludeSubdirectories = subfolders };
            Assert.Equal(expected, pair.Validate());
        }
    }
}
