/*
 * Command-line switches parsed by the CommandLine library; every option is optional, so unset
 * flags stay false and unset strings stay null.
 */
using CommandLine;

#pragma warning disable CS8618

namespace ARModLauncher
{
    internal class Options
    {
        [Option(Required = false)]
        public bool RestartedAsAdmin { get; set; }

        [Option(Required = false)]
        public bool SetupDirectories { get; set; }

        [Option(Required = false)]
        public bool DelayedStart { get; set; }

        [Option(Required = false)]
        public string SetupGamePathBase64 { get; set; }

        [Option(Required = false)]
        public string SetupGameLanguage { get; set; }
    }
}
