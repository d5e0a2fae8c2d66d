/*
 * Runs real synchronisations on disk. Each test fills a Sandbox source folder and writes an INI
 * through box.Load, whose first string adds [Geral] lines and second adds pair lines. It then
 * starts a SyncManager and polls the destination with Wait.For, where a positive wait proves a
 * copy happened. To show that something was not copied, a test first waits for a file that should
 * be copied, then pauses so late events would have arrived.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SyneFen.Models;
using SyneFen.Services;
using Xunit;

namespace SyneFen.Tests
{
    /// <summary>Each test joins ConfigStore, AppConfig, Logger and SyncManager as Program.Main does.</summary>
    public class SyncTests
    {
        [Fact]
        public void MirrorsExistingNewAndNestedFilesButNotExcludedOnes()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Put("antes.txt", "a");
                // Only an exclude filter is set for the pair.
                AppConfig config = box.Load("", "FiltroExclusao=*.tmp");
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    // true runs the initial sync, which copies antes.txt, a file that existed
                    // before the start.
                    manager.Start(true);
                    Assert.True(Wait.For(() => box.Copied("antes.txt")));
                    box.Put("depois.txt", "b");
                    Directory.CreateDirectory(Path.Combine(box.Source, "sub"));
                    // A new empty folder must reach the destination before any file is put in it.
                    Assert.True(Wait.For(() => Directory.Exists(Path.Combine(box.Destination, "sub"))));
                    box.Put(Path.Combine("sub", "dentro.txt"), "c");
                    box.Put("ignorar.tmp", "d");
                    Assert.True(Wait.For(() => box.Copied("depois.txt") && box.Copied(Path.Combine("sub", "dentro.txt"))));
                    // ignorar.tmp was written before the files just seen, so after this pause it
                    // would have been copied had the exclusion failed.
                    Thread.Sleep(500);
                    Assert.False(box.Copied("ignorar.tmp"));
                }
            }
        }

        [Fact]
        public void WithoutIncluirSubpastasNoFolderIsMirroredNorOneMovedInOrRenamed()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Put(Path.Combine("sub", "antes.txt"), "a");
                string outside = Path.Combine(box.Root, "fora");
                Directory.CreateDirectory(outside);
                File.WriteAllText(Path.Combine(outside, "dentro.txt"), "b");
                // With subfolders off, neither sub from before the start nor folders that appear
                // later may be mirrored.
                AppConfig config = box.Load("", "IncluirSubpastas=false");
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    manager.Start(true);
                    // One folder arrives from outside the source and another is renamed inside it,
                    // and both hold files.
                    Directory.Move(outside, Path.Combine(box.Source, "movida"));
                    Directory.Move(Path.Combine(box.Source, "sub"), Path.Combine(box.Source, "renomeada"));
                    box.Put("topo.txt", "c");
                    Assert.True(Wait.For(() => box.Copied("topo.txt")));
                    Thread.Sleep(500);
                    // The destination must hold exactly topo.txt, which shows the initial sync
                    // skipped sub/antes.txt as well.
                    Assert.Equal(new[] { Path.Combine(box.Destination, "topo.txt") }, Directory.GetFileSystemEntries(box.Destination));
                }
            }
        }

        /// <summary>
        /// These libc entry points are reached through P/Invoke, so this test needs a Unix-like
        /// system.
        /// </summary>
        [DllImport("libc")]
        private static extern int chmod(string path, int mode);

        [DllImport("libc")]
        private static extern int geteuid();

        [DllImport("libc")]
        private static extern int seteuid(int uid);

        [Fact]
        public void AFolderThatCannotBeReadLeavesTheRestOfTheTreeMirrored()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Put("topo.txt", "a");
                box.Put(Path.Combine("aberta", "b.txt"), "b");
                string locked = Path.GetDirectoryName(box.Put(Path.Combine("trancada", "c.txt"), "c"));
                // Modes in decimal: 511 is 0777, 493 is 0755.
                chmod(locked, 0);
                // The destination is opened to every user, so the sync can still write there when
                // it runs as nobody.
                chmod(box.Destination, 511);
                AppConfig config = box.Load("ManterLogEmArquivo=false", "");
                // Root reads every folder, so root runs the scan as nobody.
                bool root = geteuid() == 0;
                if (root)
                    seteuid(65534);
                try
                {
                    using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                    {
                        manager.Start(true);
                        // The scan must carry on past the unreadable folder: topo.txt and
                        // aberta/b.txt are copied, while c.txt cannot be read and is not.
                        Assert.True(Wait.For(() => box.Copied("topo.txt") && box.Copied(Path.Combine("aberta", "b.txt"))));
                        Assert.False(box.Copied(Path.Combine("trancada", "c.txt")));
                    }
                }
                finally
                {
                    // The effective user goes back to root before the chmod, because nobody cannot
                    // change the mode of a folder it does not own. The chmod then makes the folder
                    // readable and traversable again.
                    if (root)
                        seteuid(0);
                    chmod(locked, 493);
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DeletesAndRenamesReachTheDestinationOnlyWithCopiarExclusoes(bool syncDeletes)
        {
            using (Sandbox box = new Sandbox())
            {
                string gone = box.Put("apagar.txt", "a");
                string old = box.Put("antigo.txt", "b");
                // bool.ToString gives True or False, which the INI reader accepts whatever the
                // case, as TRUE is in the IniFile test.
                AppConfig config = box.Load("", "CopiarExclusoes=" + syncDeletes);
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    manager.Start(true);
                    Assert.True(Wait.For(() => box.Copied("apagar.txt") && box.Copied("antigo.txt")));
                    File.Delete(gone);
                    // A rename within the source: the new name must be copied in both cases, while
                    // the old name follows the delete rule.
                    File.Move(old, Path.Combine(box.Source, "novo.txt"));
                    Assert.True(Wait.For(() => box.Copied("novo.txt")));
                    Thread.Sleep(300);
                    // With syncDeletes true, both old names must vanish from the destination; with
                    // false, both must remain.
                    Assert.True(Wait.For(() => box.Copied("apagar.txt") != syncDeletes && box.Copied("antigo.txt") != syncDeletes));
                }
            }
        }

        [Fact]
        public void WithoutSobrescreverExistentesADifferentDestinationFileIsKept()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Put("a.txt", "origem nova");
                box.Put("b.txt", "b");
                // The destination already holds a different a.txt before the start.
                File.WriteAllText(Path.Combine(box.Destination, "a.txt"), "destino");
                AppConfig config = box.Load("", "SobrescreverExistentes=false");
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    manager.Start(true);
                    // b.txt proves the initial sync ran, and the pause gives it time to handle
                    // a.txt before checking that the destination copy was kept.
                    Assert.True(Wait.For(() => box.Copied("b.txt")));
                    Thread.Sleep(300);
                    Assert.Equal("destino", File.ReadAllText(Path.Combine(box.Destination, "a.txt")));
                }
            }
        }

        [Fact]
        public void StartWithoutInitialSyncCopiesNothingUntilSyncAllNow()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Put("a.txt", "a");
                AppConfig config = box.Load("", "");
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    // false starts watching without the initial sync, so the existing a.txt is not
                    // copied and the 1000 ms wait is expected to time out.
                    manager.Start(false);
                    Assert.False(Wait.For(() => box.Copied("a.txt"), 1000));
                    // SyncAllNow runs the sync on demand.
                    manager.SyncAllNow();
                    Assert.True(Wait.For(() => box.Copied("a.txt")));
                }
            }
        }

        [Fact]
        public void AfterStopNewFilesWaitForTheNextStart()
        {
            using (Sandbox box = new Sandbox())
            {
                AppConfig config = box.Load("", "");
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    manager.Start(true);
                    // After Stop, a file created meanwhile is not copied. The next Start(true)
                    // picks it up through its initial sync.
                    manager.Stop();
                    Assert.False(manager.IsMonitoring);
                    box.Put("a.txt", "a");
                    Assert.False(Wait.For(() => box.Copied("a.txt"), 1000));
                    manager.Start(true);
                    Assert.True(Wait.For(() => box.Copied("a.txt")));
                }
            }
        }

        [Fact]
        public void WatchdogWaitsForAMissingSourceAndResumesWhenItReturns()
        {
            using (Sandbox box = new Sandbox())
            {
                // The watchdog runs every 2 seconds, the lowest value ConfigStore allows.
                AppConfig config = box.Load("IntervaloWatchdogSeg=2", "");
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    manager.Start(true);
                    // Takes the worker of the only pair from the snapshot and polls its State
                    // directly.
                    SyncWorker worker = manager.GetWorkersSnapshot()[0];
                    Assert.Equal(WorkerState.Watching, worker.State);
                    // Removing the whole source folder must move the worker to SourceMissing once
                    // the watchdog notices.
                    Directory.Delete(box.Source, true);
                    Assert.True(Wait.For(() => worker.State == WorkerState.SourceMissing));
                    // Put recreates the source folder with a file in it, and the worker must copy
                    // that file and return to Watching.
                    box.Put("voltou.txt", "v");
                    Assert.True(Wait.For(() => box.Copied("voltou.txt") && worker.State == WorkerState.Watching));
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFileOpenForWritingIsCopiedOnReleaseOrWhileOpenWithCopiarArquivosAbertos(bool copyOpenFiles)
        {
            using (Sandbox box = new Sandbox())
            {
                // TentativasCopia=50 allows many attempts while the file is held open.
                AppConfig config = box.Load("TentativasCopia=50\nCopiarArquivosAbertos=" + copyOpenFiles, "");
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    manager.Start(true);
                    // FileShare.Read lets other readers open the file while this writer holds it.
                    using (FileStream writer = new FileStream(Path.Combine(box.Source, "aberto.txt"), FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        writer.WriteByte(65);
                        writer.Flush();
                        // Mono does not enforce FileShare, so the wait while open is not seen here;
                        // a failed open takes the retry path of the next test.
                        if (copyOpenFiles)
                            Assert.True(Wait.For(() => box.Copied("aberto.txt")));
                    }
                    // Once the writer is closed, the file must be in the destination in both
                    // cases.
                    Assert.True(Wait.For(() => box.Copied("aberto.txt")));
                }
            }
        }

        [Fact]
        public void AFailedCopyIsRetriedUntilItSucceeds()
        {
            using (Sandbox box = new Sandbox())
            {
                // A file named sub in the destination stands where the folder sub must be created,
                // so copying sub/a.txt fails at first.
                string blocker = Path.Combine(box.Destination, "sub");
                File.WriteAllText(blocker, "um arquivo no lugar da pasta");
                box.Put(Path.Combine("sub", "a.txt"), "a");
                AppConfig config = box.Load("TentativasCopia=50", "");
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    manager.Start(true);
                    // Attempts made during this pause fail, and deleting the blocker lets a later
                    // retry succeed.
                    Thread.Sleep(500);
                    File.Delete(blocker);
                    Assert.True(Wait.For(() => box.Copied(Path.Combine("sub", "a.txt"))));
                    // Failed attempts that end in a successful retry leave ErrorCount at zero.
                    Assert.Equal(0, manager.GetWorkersSnapshot()[0].ErrorCount);
                }
            }
        }

        [Fact]
        public void ApplyConfigWithAnotherPairStartsItsWorkerWhileMonitoring()
        {
            using (Sandbox box = new Sandbox())
            {
                AppConfig config = box.Load("", "");
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    manager.Start(true);
                    string source2 = Path.Combine(box.Root, "Origem2");
                    Directory.CreateDirectory(source2);
                    File.WriteAllText(Path.Combine(source2, "dois.txt"), "2");
                    // A fresh config read from the same INI keeps the first pair and gains a
                    // second one, whose source already holds dois.txt.
                    AppConfig reloaded = new ConfigStore(box.IniPath).LoadOrCreate();
                    reloaded.Pairs.Add(new SyncPair { SourcePath = source2, DestinationPath = Path.Combine(box.Root, "Destino2") });
                    manager.ApplyConfig(reloaded, true);
                    // ApplyConfig while monitoring gives two workers, and the new one copies
                    // dois.txt without another Start.
                    Assert.Equal(2, manager.GetWorkersSnapshot().Count);
                    Assert.True(Wait.For(() => File.Exists(Path.Combine(box.Root, "Destino2", "dois.txt"))));
                }
            }
        }

        [Fact]
        public void FiltersLetExcludesWinAndABlankIncludeTakeEveryFile()
        {
            using (Sandbox box = new Sandbox())
            {
                string other = Path.Combine(box.Root, "Origem2");
                Directory.CreateDirectory(other);
                File.WriteAllText(Path.Combine(other, "LEIAME"), "sem extensao");
                foreach (string name in new[] { "a.txt", "skip.txt", "dado1.csv", "dado12.csv", "b.doc" })
                    box.Put(name, name);
                // Worked cases: *.TXT takes a.txt regardless of case, and dado?.csv takes
                // dado1.csv but not dado12.csv, since ? matches one character. skip* removes
                // skip.txt even though it matches *.TXT, and b.doc matches no include. Par2's
                // blank FiltroInclusao takes every file, even LEIAME, which has no extension.
                box.WriteIni("", "FiltroInclusao=*.TXT;dado?.csv\nFiltroExclusao=skip*\n[Par2]\nOrigem=" + other
                    + "\nDestino=" + Path.Combine(box.Root, "Destino2") + "\nFiltroInclusao=");
                AppConfig config = new ConfigStore(box.IniPath).LoadOrCreate();
                using (SyncManager manager = new SyncManager(config, box.NewLogger(config)))
                {
                    manager.Start(true);
                    Assert.True(Wait.For(() => box.Copied("a.txt") && box.Copied("dado1.csv")
                        && File.Exists(Path.Combine(box.Root, "Destino2", "LEIAME"))));
                    Thread.Sleep(300);
                    Assert.False(box.Copied("skip.txt"));
                    Assert.False(box.Copied("dado12.csv"));
                    Assert.False(box.Copied("b.doc"));
                }
            }
        }

        [Fact]
        public void LogFileFollowsManterLogEmArquivoAndRotatesPastFiveMegabytes()
        {
            using (Sandbox box = new Sandbox())
            {
                // Logging to file is off at the start, so no log file appears.
                AppConfig config = box.Load("ManterLogEmArquivo=false", "");
                Logger logger = box.NewLogger(config);
                using (SyncManager manager = new SyncManager(config, logger))
                {
                    manager.Start(true);
                    Assert.False(File.Exists(box.LogPath));
                    config = box.Load("ManterLogEmArquivo=true", "");
                    box.Put("a.txt", "a");
                    // Applying a config with ManterLogEmArquivo=true turns the file on, and the
                    // copy of a.txt is then written to it.
                    manager.ApplyConfig(config, true);
                    Assert.True(Wait.For(() => File.Exists(box.LogPath) && File.ReadAllText(box.LogPath).Contains("Copiado: a.txt")));
                }
                // After the manager is disposed, a log of 5 MiB plus one byte (5,242,881 bytes) is
                // planted. The next entry moves it whole to SyneFen.log.old and goes into a new
                // SyneFen.log.
                File.WriteAllBytes(box.LogPath, new byte[5 * 1024 * 1024 + 1]);
                logger.Info("depois da rotação");
                Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(box.LogPath + ".old").Length);
                Assert.Contains("depois da rotação", File.ReadAllText(box.LogPath));
            }
        }
    }
}
