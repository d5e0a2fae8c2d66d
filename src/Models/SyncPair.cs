/*
 * Holds one source-to-destination mirroring rule and turns its raw settings into what the sync
 * code uses: semicolon-separated include and exclude pattern lists, a display label, and a
 * validation message. Clone copies all ten settings into a new instance, Id included, so the copy
 * still refers to the same pair.
 */
using System;
using System.IO;

namespace SyneFen.Models
{
    /// <summary>
    /// Um par de sincronizacao: espelha o conteudo de SourcePath dentro de DestinationPath em tempo real.
    /// </summary>
    public class SyncPair
    {
        public SyncPair()
        {
            // Each new pair gets a 32-hex-digit id without hyphens (format "N"); ConfigStore
            // overwrites it with the stored Id when the INI has one.
            Id = Guid.NewGuid().ToString("N");
            Name = string.Empty;
            SourcePath = string.Empty;
            DestinationPath = string.Empty;
            Enabled = true;
            IncludeSubdirectories = true;
            Filter = "*.*";
            ExcludeFilter = string.Empty;
            OverwriteExisting = true;
            SyncDeletes = false;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public bool Enabled { get; set; }
        public bool IncludeSubdirectories { get; set; }
        public string Filter { get; set; }
        public string ExcludeFilter { get; set; }
        public bool OverwriteExisting { get; set; }
        public bool SyncDeletes { get; set; }

        public SyncPair Clone()
        {
            return new SyncPair
            {
                Id = Id,
                Name = Name,
                SourcePath = SourcePath,
                DestinationPath = DestinationPath,
                Enabled = Enabled,
                IncludeSubdirectories = IncludeSubdirectories,
                Filter = Filter,
                ExcludeFilter = ExcludeFilter,
                OverwriteExisting = OverwriteExisting,
                SyncDeletes = SyncDeletes
            };
        }

        /// <summary>
        /// Falls back to "source -&gt; destination" when Name is null or empty, e.g. "C:\In -&gt;
        /// D:\Out".
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(Name))
                    return Name;
                return string.Format("{0} -> {1}", SourcePath, DestinationPath);
            }
        }

        /// <summary>
        /// A null, empty or blank Filter yields a single "*.*", so inclusion always has at least
        /// one pattern; the exclusion list, by contrast, may be an empty array.
        /// </summary>
        public string[] GetFilterPatterns()
        {
            string[] parts = SplitPatterns(Filter);
            if (parts.Length == 0)
                return new string[] { "*.*" };
            return parts;
        }

        public string[] GetExcludePatterns()
        {
            return SplitPatterns(ExcludeFilter);
        }

        /// <summary>
        /// Splits on ';', trims each piece and drops blanks, so " *.xml; ;*.pdf " gives ["*.xml",
        /// "*.pdf"]. Null or whitespace input returns an empty array, never null.
        /// </summary>
        private static string[] SplitPatterns(string rawFilter)
        {
            if (string.IsNullOrEmpty(rawFilter) || rawFilter.Trim().Length == 0)
                return new string[0];

            string[] parts = rawFilter.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (p.Length > 0)
                    list.Add(p);
            }
            return list.ToArray();
        }

        /// <summary>Valida se o par esta consistente para uso pelo motor de sincronizacao.</summary>
        public string Validate()
        {
            // Returns null when the pair is usable, otherwise a message for the user; checks run
            // in order and the first failure is returned.
            if (string.IsNullOrEmpty(SourcePath) || SourcePath.Trim().Length == 0)
                return "O caminho de origem deve ser informado.";
            if (string.IsNullOrEmpty(DestinationPath) || DestinationPath.Trim().Length == 0)
                return "O caminho de destino deve ser informado.";

            string sourceFull, destFull;
            try
            {
                // Making both paths absolute and stripping trailing separators lets "C:\Data\" and
                // "C:\Data" compare equal; GetFullPath throws on malformed paths, which the catch
                // turns into a message.
                sourceFull = Path.GetFullPath(SourcePath.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                destFull = Path.GetFullPath(DestinationPath.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception ex)
            {
                return "Caminho inválido: " + ex.Message;
            }

            // The comparison ignores case, as Windows paths do.
            if (string.Equals(sourceFull, destFull, StringComparison.OrdinalIgnoreCase))
                return "A origem e o destino não podem ser a mesma pasta.";

            // Appending the separator keeps sibling folders apart: with source C:\Data,
            // destination C:\Data\Copy is rejected but C:\DataCopy passes. The check applies only
            // when IncludeSubdirectories is true; otherwise a destination inside the source is
            // accepted.
            if (IncludeSubdirectories && destFull.StartsWith(sourceFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return "Com subpastas habilitadas, o destino não pode ficar dentro da pasta de origem (causaria loop infinito).";

            return null;
        }
    }
}
