using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SwotLauncher.Updater
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += OnWindowLoaded;
        }

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Recupera gli argomenti passati dal launcher: 
            // args[1] = percorso file zip, args[2] = cartella di installazione
            string[] args = Environment.GetCommandLineArgs();
            // args[0] is this executable's own path, so two real arguments need a length of at
            // least three.
            if (args.Length < 3)
            {
                StatusText.Text = "Errore: Argomenti di aggiornamento mancanti.";
                await Task.Delay(3000);
                Application.Current.Shutdown();
                return;
            }

            string zipPath = args[1];
            string installFolder = args[2];
            string launcherExeName = "SwotLauncher.exe";
            string launcherExePath = Path.Combine(installFolder, launcherExeName);

            try
            {
                StatusText.Text = "In attesa della chiusura del launcher...";
                // The wait runs off the UI thread so the window keeps repainting; the launcher
                // must be gone before extraction, or overwriting its executable and loaded files
                // fails.
                await Task.Run(() =>
                {
                    // Aspetta 10 secondi (10 tentativi da 1 sec) la chiusura spontanea del launcher
                    for (int i = 0; i < 10; i++)
                    {
                        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(launcherExeName));
                        if (processes.Length == 0) return;
                        System.Threading.Thread.Sleep(1000);
                    }

                    // Killa il launcher se è ancora aperto (forzatura di sicurezza)
                    foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(launcherExeName)))
                    {
                        // Reached only after about ten seconds of polling; every process with the
                        // launcher's name is killed, not just the one that started this updater.
                        // Kill only requests the end, so the wait lets the files unlock first.
                        proc.Kill();
                        proc.WaitForExit();
                    }
                });

                StatusText.Text = "Estrazione dei nuovi file...";
                UpdateProgressBar.IsIndeterminate = false;
                UpdateProgressBar.Value = 0;

                await Task.Run(() =>
                {
                    using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                    {
                        // Only file entries advance the bar, so folders are left out of the total.
                        // An archive with no files would divide by zero below; with 1 the loop
                        // simply reports nothing and the bar stays at 0.
                        int fileEntries = archive.Entries.Count(entry => !string.IsNullOrEmpty(entry.Name));
                        int totalFiles = fileEntries > 0 ? fileEntries : 1;
                        int extractedFiles = 0;

                        string baseFullPath = Path.GetFullPath(installFolder);
                        if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                        {
                            baseFullPath += Path.DirectorySeparatorChar;
                        }

                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string destinationPath = Path.GetFullPath(Path.Combine(installFolder, entry.FullName));

                            // Il percorso di destinazione deve restare all'interno della cartella di installazione
                            if (!(destinationPath + Path.DirectorySeparatorChar).StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IOException($"Percorso non valido nell'archivio: {entry.FullName}");
                            }

                            // Se è una cartella, creala
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            else
                            {
                                // Crea le cartelle padre se non esistono
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                                // Estrae (sovrascrivendo) il file
                                entry.ExtractToFile(destinationPath, overwrite: true);

                                extractedFiles++;

                                // Aggiorna la UI nel thread principale
                                this.Dispatcher.Invoke(() =>
                                {
                                    UpdateProgressBar.Value = (double)extractedFiles / totalFiles * 100;
                                });
                            }
                        }
                    }
                });

                StatusText.Text = "Pulizia dei file temporanei...";
                // Deletion and restart have no measurable progress, so the bar returns to
                // indeterminate.
                UpdateProgressBar.IsIndeterminate = true;

                // Pulisce il file ZIP scaricato
                File.Delete(zipPath);

                StatusText.Text = "Aggiornamento completato! Riavvio...";
                await Task.Delay(2000);

                // Riavvia silenziosamente il launcher principale appena aggiornato
                Process.Start(launcherExePath);
                // Shutdown runs only after Process.Start succeeds; if the launcher fails to start,
                // the catch reports it instead.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Any failure leaves the install folder possibly half extracted and the archive in
                // place.
                StatusText.Text = "Si è verificato un errore critico.";
                MessageBox.Show($"Dettagli dell'errore: {ex.Message}\n\nL'aggiornamento non è riuscito. Prova a riavviare il launcher.", 
                    "Errore Aggiornamento", MessageBoxButton.OK, MessageBoxImage.Error);
                
                // Chiude l'updater
                Application.Current.Shutdown();
            }
        }
    }
}
