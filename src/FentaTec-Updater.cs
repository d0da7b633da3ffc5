/*
 * Updates an AutoCAD plug-in bundle folder, or edits AutoCAD's trusted-path setting, depending on
 * the command-line arguments. In update mode, Program holds a session-wide mutex and shows
 * UpdateForm. The form waits for AutoCAD processes to exit, then Downloader streams the zip to a
 * temp file while hashing it and checks its size, SHA-256 and root PackageContents.xml. BundleSwap
 * then replaces the folder through a staging folder and a .bak rename, rolling back if that fails.
 * In trust modes, TrustManager rewrites TRUSTEDPATHS in each matching AutoCAD profile under HKCU.
 * Every step appends to one shared log, and the process returns 0 on success and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FentaTec.Updater
{
    /// <summary>Libellés en une seule couche, faciles à relire.</summary>
    internal static class Strings
    {
        /// <summary>
        /// Holds all user-visible French text, so the other classes only pick and compose messages.
        /// Apart from DownloadProgress's megabyte figures, the methods build their text by plain
        /// concatenation.
        /// </summary>
        public const string AppTitle        = "Mise à jour de FentaTec";
        public const string Cancel          = "Annuler";
        public const string Close           = "Fermer";

        public const string WaitingHeader       = "En attente de la fermeture d'AutoCAD…";
        public const string WaitingOtherInstances =
            "D'autres fenêtres AutoCAD sont encore ouvertes. Fermez-les toutes pour continuer.";

        /// <summary>
        /// The version is inserted exactly as it was passed with -version. This is the first detail
        /// text shown when the window opens.
        /// </summary>
        public static string WaitingForAutoCad(string version)
        {
            return "FentaTec " + version + " est prêt à être installé.\n\n" +
                   "Fermez AutoCAD pour lancer l'installation. La mise à jour démarrera automatiquement.";
        }

        // Proposé après une longue attente, quand AutoCAD est encore signalé ouvert.
        public static string WaitingStuck(string processes)
        {
            // The processes argument is the PID and title list from DescribeRunningAutoCad, cut to
            // at most 108 characters by Shorten before it gets here.
            return "AutoCAD est signalé comme encore ouvert (" + processes + ").\n\n" +
                   "Si vous avez déjà fermé toutes ses fenêtres, il s'agit sans doute d'un processus " +
                   "bloqué. Vous pouvez lancer l'installation quand même : en cas d'échec, votre " +
                   "version actuelle sera restaurée automatiquement.";
        }
        /// <summary>
        /// Caption of the button that WaitForAutoCad reveals once it has offered to install anyway.
        /// </summary>
        public const string InstallAnyway   = "Installer quand même";

        public const string AlreadyRunningTitle = "Mise à jour déjà en cours";
        /// <summary>
        /// Shown by Main when the named session mutex is already held by another updater process.
        /// </summary>
        public const string AlreadyRunning =
            "Une mise à jour de FentaTec est déjà en cours.\n\n" +
            "Terminez-la (ou annulez sa fenêtre) avant d'en lancer une autre.";

        public const string DownloadHeader  = "Téléchargement de la mise à jour…";
        public const string VerifyHeader    = "Vérification du fichier téléchargé…";
        public const string InstallHeader   = "Installation en cours — ne fermez pas cette fenêtre.";

        public const string SuccessTitle    = "Mise à jour terminée";
        public static string Success(string version)
        {
            return "FentaTec a été mis à jour vers la version " + version + ".\n\n" +
                   "Redémarrez AutoCAD pour utiliser la nouvelle version.";
        }

        public const string FailureTitle    = "Échec de la mise à jour";
        /// <summary>
        /// Used by RunAsync's generic catch. The detail is the exception message, which for
        /// download and verify failures is one of the Err texts below.
        /// </summary>
        public static string Failure(string detail, string logPath)
        {
            return "La mise à jour n'a pas pu être installée.\n\n" +
                   "Votre version actuelle de FentaTec n'a pas été modifiée : vous pouvez continuer à " +
                   "travailler normalement.\n\n" +
                   "Détail : " + detail + "\n\nJournal technique : " + logPath;
        }
        /// <summary>
        /// Shown only when RestoreFailedException leaves BundleSwap. The text asks the user to
        /// rename the .bak folder back to the bundle path by hand.
        /// </summary>
        public static string RestoreFailed(string bakDir, string bundleDir, string detail, string logPath)
        {
            return "La mise à jour a échoué et la version précédente de FentaTec n'a pas pu être " +
                   "remise en place. FentaTec n'est plus installé pour le moment.\n\n" +
                   "POUR LE RÉTABLIR : renommez le dossier\n    " + bakDir + "\nen\n    " + bundleDir + "\n\n" +
                   "Si vous n'y parvenez pas, réinstallez FentaTec depuis https://logiciel.example.\n\n" +
                   "Détail : " + detail + "\n\nJournal technique : " + logPath;
        }

        // ── Causes d'échec ──
        public const string ErrDownload     = "le téléchargement a échoué";
        public const string ErrHashMismatch = "l'empreinte de sécurité du fichier téléchargé ne correspond pas — " +
                                              "le fichier a été refusé";
        public const string ErrNotAZip      = "le fichier téléchargé n'est pas une archive valide";
        public const string ErrNoPackageContents =
            "l'archive ne contient pas de fichier PackageContents.xml : ce n'est pas un module FentaTec";
        /// <summary>
        /// Thrown by Verify only when -size was given (above 0) and the file length on disk differs
        /// from it.
        /// </summary>
        public static string ErrSizeMismatch(long expected, long actual)
        {
            return "le fichier téléchargé n'a pas la taille attendue (" + actual + " octets reçus, " +
                   expected + " attendus)";
        }
        /// <summary>
        /// Wraps the IOException or access error raised when the current bundle folder cannot be
        /// renamed to .bak.
        /// </summary>
        public static string ErrLocked(string dir)
        {
            return "le dossier « " + dir + " » est verrouillé par un autre programme " +
                   "(AutoCAD, OneDrive ou l'antivirus). Redémarrez l'ordinateur puis réessayez";
        }
        /// <summary>
        /// Appended to the original error when the new folder could not be moved into place but the
        /// backup was moved back.
        /// </summary>
        public const string ErrRestored     = "la version précédente a été restaurée";
        public const string CancelledTitle  = "Mise à jour annulée";
        public const string Cancelled       = "La mise à jour a été annulée. FentaTec n'a pas été modifié.";

        // ── Mode « autorisation » ─────────────
        public const string TrustTitle      = "Autorisation FentaTec";

        /// <summary>
        /// Wraps the ArgumentException message from Options.Parse. Main shows it before any window
        /// exists.
        /// </summary>
        public static string BadArguments(string detail)
        {
            return "FentaTec-Updater a été lancé avec des paramètres invalides.\n\nDétail : " + detail;
        }
        public static string ArgUnknown(string arg)
        {
            return "paramètre inconnu « " + arg + " »";
        }
        public static string ArgMissing(string name)
        {
            return "le paramètre " + name + " est manquant ou sans valeur";
        }
        public static string ArgInvalid(string name, string value)
        {
            return "valeur invalide pour " + name + " : « " + value + " »";
        }
        /// <summary>
        /// Receives TrustResult.ProfilesChanged. A count of 0 selects the "no profile" advice, 1
        /// the singular and anything higher the plural, so 3 gives "3 profils AutoCAD.".
        /// </summary>
        public static string TrustApplied(int profiles)
        {
            return profiles == 0
                ? "Aucun profil AutoCAD n'a été trouvé pour cet utilisateur.\n\n" +
                  "Lancez AutoCAD une première fois. Si un message de sécurité apparaît au sujet de " +
                  "FentaTec, choisissez « Toujours charger », puis relancez " +
                  "« Réparer l'autorisation FentaTec »."
                : "FentaTec a été autorisé dans " + profiles +
                  (profiles > 1 ? " profils AutoCAD." : " profil AutoCAD.") +
                  "\n\nRedémarrez AutoCAD pour appliquer le changement.";
        }
        public static string TrustFailed(string detail, string logPath)
        {
            return "L'autorisation n'a pas pu être enregistrée.\n\nDétail : " + detail +
                   "\n\nJournal technique : " + logPath;
        }

        /// <summary>
        /// Shown by RunTrust in repair mode when DescribeRunningAutoCad counts at least one acad
        /// process in the session.
        /// </summary>
        public const string TrustAutoCadRunning =
            "AutoCAD est actuellement ouvert.\n\n" +
            "AutoCAD réécrit ses réglages à la fermeture : toute autorisation enregistrée maintenant " +
            "serait perdue.\n\n" +
            "Fermez toutes les fenêtres AutoCAD, puis relancez « Réparer l'autorisation FentaTec ».";

        /// <summary>
        /// A total of 0 or less means the size is unknown (no Content-Length and no -size), so only
        /// the received amount is shown.
        /// </summary>
        public static string DownloadProgress(long done, long total)
        {
            if (total <= 0) return "Téléchargement… " + Mo(done) + " Mo";
            return "Téléchargement… " + Mo(done) + " Mo sur " + Mo(total) + " Mo";
        }

        private static string Mo(long bytes)
        {
            // Divides by 1 048 576 and formats to one decimal with French culture, so 5 242 880
            // bytes gives "5,0" and 1 572 864 gives "1,5".
            return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.GetCultureInfo("fr-FR"));
        }
    }

    /// <summary>
    /// Update is 0, the default field value, so an argument list without -trust runs an update.
    /// </summary>
    internal enum UpdaterMode { Update = 0, ApplyTrust = 1, RemoveTrust = 2, RepairTrust = 3 }

    /// <summary>
    /// Ligne de commande, commutateurs sans casse :
    ///   -version V -url URL -sha256 HEX64 -bundle DIR [-size OCTETS] [-pid PID]
    ///   -trust apply|remove|repair -bundle DIR
    /// </summary>
    internal sealed class Options
    {
        /// <summary>
        /// Parse fills these fields. Size and AcadPid stay 0 when absent, which later means "size
        /// unknown" and "no PID to wait on".
        /// </summary>
        public UpdaterMode Mode;
        public string      Version;
        public string      Url;
        public long        Size;
        public string      Sha256;
        public string      BundleDir;
        public int         AcadPid;

        /// <exception cref="ArgumentException">Message en français, affiché tel quel.</exception>
        public static Options Parse(string[] args)
        {
            // Arguments are read as name/value pairs, two at a time. A repeated name overwrites
            // the earlier value, and required values are checked only after the loop.
            Options o = new Options();
            for (int i = 0; i < args.Length; i += 2)
            {
                // Only the switch name is lowercased, so -URL and -url match. Values keep their
                // case except for -sha256 and -trust.
                string name = args[i].ToLowerInvariant();
                // A final name with no value gets an empty string, which then fails that switch's
                // own check or the required-value checks below.
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (name)
                {
                    case "-version": o.Version   = value; break;
                    case "-url":     o.Url       = value; break;
                    case "-bundle":  o.BundleDir = value; break;
                    case "-sha256":
                        // The value must be exactly 64 hex characters, the length of a SHA-256
                        // digest. It is stored lowercase to match the form Download returns.
                        if (value.Length != 64 || !IsHex(value)) throw new ArgumentException(Strings.ArgInvalid(name, value));
                        o.Sha256 = value.ToLowerInvariant();
                        break;
                    case "-size":
                        // NumberStyles.None rejects signs, spaces and group separators, so "-1" or
                        // "1 000" are invalid. Values too large for the type also fail TryParse.
                        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out o.Size))
                            throw new ArgumentException(Strings.ArgInvalid(name, value));
                        break;
                    case "-pid":
                        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out o.AcadPid))
                            throw new ArgumentException(Strings.ArgInvalid(name, value));
                        break;
                    case "-trust":
                        switch (value.ToLowerInvariant())
                        {
                            case "apply":  o.Mode = UpdaterMode.ApplyTrust;  break;
                            case "remove": o.Mode = UpdaterMode.RemoveTrust; break;
                            case "repair": o.Mode = UpdaterMode.RepairTrust; break;
                            default: throw new ArgumentException(Strings.ArgInvalid(name, value));
                        }
                        break;
                    // The message quotes the argument as typed, not the lowercased form.
                    default: throw new ArgumentException(Strings.ArgUnknown(args[i]));
                }
            }
            // -bundle is required in every mode. Trust modes return here and need nothing else.
            if (string.IsNullOrEmpty(o.BundleDir)) throw new ArgumentException(Strings.ArgMissing("-bundle"));
            if (o.Mode != UpdaterMode.Update) return o;
            if (string.IsNullOrEmpty(o.Version)) throw new ArgumentException(Strings.ArgMissing("-version"));
            if (string.IsNullOrEmpty(o.Url))     throw new ArgumentException(Strings.ArgMissing("-url"));
            // A null check is enough here, because the -sha256 case either stores a 64-character
            // value or throws.
            if (o.Sha256 == null)                throw new ArgumentException(Strings.ArgMissing("-sha256"));
            return o;
        }

        /// <summary>
        /// Uri.IsHexDigit accepts 0-9, a-f and A-F, so mixed-case digests pass and are lowercased
        /// by the caller.
        /// </summary>
        private static bool IsHex(string s)
        {
            foreach (char c in s)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }

    /// <summary>Interface visible. Un seul thread UI ; le travail lourd est dans Task.Run.</summary>
    internal sealed class UpdateForm : Form
    {
        /// <summary>
        /// Immutable snapshot sent from worker threads to the UI through Progress&lt;Status&gt;.
        /// Render applies it to the controls.
        /// </summary>
        private struct Status
        {
            public readonly string Header;
            public readonly string Detail;
            public readonly int Percent;   // -1 = indéterminé
            /// <summary>
            /// When true, Render reveals the force button. Render never hides it again; only
            /// RunAsync does, after the wait.
            /// </summary>
            public readonly bool OfferForce;
            public Status(string header, string detail, int percent) : this(header, detail, percent, false) { }
            public Status(string header, string detail, int percent, bool offerForce)
            {
                Header = header; Detail = detail; Percent = percent; OfferForce = offerForce;
            }
        }

        private readonly Options                _opts;
        /// <summary>
        /// Cancelled by the Cancel button, and by closing the window before the point of no return.
        /// Its token reaches the wait, download and verify steps, but not the install.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Written on the UI thread by the force button and read by WaitForAutoCad on a pool
        /// thread, so it is volatile.
        /// </summary>
        private volatile bool                   _forceInstall;
        /// <summary>
        /// Set on the UI thread just before BundleSwap.Install. From then on, closing the window is
        /// refused without cancelling, so the swap cannot be interrupted.
        /// </summary>
        private bool                            _pointOfNoReturn;
        /// <summary>
        /// Lets the final Close() in OnShown through. The FormClosing handler cancels every earlier
        /// close attempt.
        /// </summary>
        private bool                            _finished;

        // Après ce délai, la fenêtre propose explicitement de lancer l'installation
        // malgré les instances AutoCAD signalées : un processus bloqué ne doit pas
        // empêcher indéfiniment une mise à jour.
        private static readonly TimeSpan ForceOfferAfter = TimeSpan.FromMinutes(3);
        private readonly Label                  _header = new Label();
        private readonly Label                  _detail = new Label();
        private readonly ProgressBar            _bar    = new ProgressBar();
        private readonly Button                 _cancel = new Button();
        private readonly Button                 _force  = new Button();
        /// <summary>
        /// Main reads this after Application.Run returns and uses it as the process exit code.
        /// </summary>
        public int ExitCode { get; private set; }

        public UpdateForm(Options opts)
        {
            _opts = opts;
            // Starts at 1. It only becomes 0 when RunAsync returns success.
            ExitCode = 1;

            Text            = Strings.AppTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = true;
            ShowInTaskbar   = true;
            StartPosition   = FormStartPosition.CenterScreen;
            ClientSize      = new Size(520, 190);
            // The window stays below other windows while the user is still closing AutoCAD.
            // RunAsync turns TopMost on after the wait and off before each result message.
            TopMost         = false;
            Font = new Font("Segoe UI", 9f);

            _header.SetBounds(18, 18, 484, 24);
            _header.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _header.Text = Strings.WaitingHeader;

            _detail.SetBounds(18, 46, 484, 68);
            _detail.Text = Strings.WaitingForAutoCad(_opts.Version);

            _bar.SetBounds(18, 118, 484, 18);
            _bar.Style = ProgressBarStyle.Marquee;
            _bar.MarqueeAnimationSpeed = 30;

            _cancel.SetBounds(402, 148, 100, 28);
            _cancel.Text = Strings.Cancel;
            // Disables itself and cancels the token. The wait loops and the download notice this
            // on their next pass or read.
            _cancel.Click += delegate { _cancel.Enabled = false; _cts.Cancel(); };

            // Visible seulement quand « Installer quand même » a du sens (AutoCAD
            // encore signalé ouvert alors qu'on a déjà attendu longtemps).
            _force.SetBounds(238, 148, 158, 28);
            _force.Text = Strings.InstallAnyway;
            _force.Visible = false;
            // WaitForAutoCad sees the flag on its next pass, within about 700 ms, and returns.
            _force.Click += delegate { _force.Enabled = false; _forceInstall = true; };

            Controls.Add(_header);
            Controls.Add(_detail);
            Controls.Add(_bar);
            Controls.Add(_force);
            Controls.Add(_cancel);

            // While work runs, a close request is refused. Before the point of no return it is
            // turned into a cancellation, so the user gets the Cancelled message and the window
            // closes once RunAsync returns.
            FormClosing += delegate (object sender, FormClosingEventArgs e)
            {
                if (_finished) return;
                // Pendant le travail : ne surtout pas fermer en silence.
                e.Cancel = true;
                if (!_pointOfNoReturn) _cts.Cancel();
            };
        }

        /// <summary>
        /// The work starts only once the window is visible. The awaits resume on the UI thread, so
        /// RunAsync can touch controls directly between steps.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ExitCode = await RunAsync();
            _finished = true;
            // _finished is already true, so FormClosing lets this through, which ends
            // Application.Run in Main.
            Close();
        }

        /// <summary>
        /// Runs wait, download, verify and install in order, each on a pool thread, and returns 0
        /// or 1. The catch blocks turn exceptions into one message box each, and finally deletes
        /// the temp zip on every path.
        /// </summary>
        private async Task<int> RunAsync()
        {
            // A fresh GUID in the name keeps each run's temp file distinct, for example
            // FentaTec-<version>-<32 hex digits>.zip.
            string zip = Path.Combine(Path.GetTempPath(),
                "FentaTec-" + _opts.Version + "-" + Guid.NewGuid().ToString("N") + ".zip");
            // Created on the UI thread, this Progress captures its synchronization context, so
            // reports from the workers run Render on the UI thread.
            IProgress<Status> progress = new Progress<Status>(Render);

            try
            {
                // ── 1. Attendre la fermeture COMPLÈTE d'AutoCAD ──
                await Task.Run(() => WaitForAutoCad(_opts.AcadPid, progress, _cts.Token), _cts.Token);

                // Hides the force button whether the wait ended normally or by force.
                _force.Visible = false;
                TopMost = true;

                // ── 2. Télécharger + vérifier ──
                Render(new Status(Strings.DownloadHeader, Strings.DownloadProgress(0, _opts.Size), 0));
                // The callback turns bytes into a percentage. For example, 30 MB of 60 MB gives
                // 50. With an unknown total (0) the bar stays at 0 while the text still counts
                // megabytes.
                string actualSha = await Task.Run(() => Downloader.Download(
                        _opts.Url, zip, _opts.Size,
                        (received, total) => progress.Report(new Status(Strings.DownloadHeader,
                            Strings.DownloadProgress(received, total),
                            total > 0 ? (int)(received * 100 / total) : 0)),
                        _cts.Token), _cts.Token);

                // The bar is set to 100 because all bytes are already on disk.
                Render(new Status(Strings.VerifyHeader, "", 100));
                // Verify takes the hash computed while downloading, so the file is not read again
                // for hashing. It still opens the zip to check its contents.
                await Task.Run(() => Downloader.Verify(zip, _opts.Size, _opts.Sha256, actualSha), _cts.Token);

                // ── 3. Point de non-retour : on remplace le bundle ──
                // Un Annuler reçu pendant la vérification compte encore.
                _cts.Token.ThrowIfCancellationRequested();
                // From here on, FormClosing no longer cancels and the Cancel button stays
                // disabled.
                _pointOfNoReturn = true;
                _cancel.Enabled = false;
                Render(new Status(Strings.InstallHeader, "", -1));

                // No token is passed here: once started, the install either completes or rolls
                // back.
                await Task.Run(() => BundleSwap.Install(zip, _opts.BundleDir, CancellationToken.None));

                Log.Write("OK: FentaTec " + _opts.Version + " installé dans " + _opts.BundleDir);
                TopMost = false;
                MessageBox.Show(this, Strings.Success(_opts.Version),
                    Strings.SuccessTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (OperationCanceledException)
            {
                // Raised by the wait loops, by the download or by Task.Run with a cancelled token.
                // All of these happen before the bundle folder is touched.
                Log.Write("ANNULÉ par l'utilisateur.");
                TopMost = false;
                MessageBox.Show(this, Strings.Cancelled,
                    Strings.CancelledTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
            catch (RestoreFailedException rf)
            {
                // Must come before the generic catch because it derives from Exception. This is
                // the only outcome in which the bundle folder is left missing.
                Log.Write("ÉCHEC CRITIQUE — bundle absent", rf);
                TopMost = false;
                MessageBox.Show(this,
                    Strings.RestoreFailed(rf.BackupDir, rf.BundleDir, rf.Message, Log.Path),
                    Strings.FailureTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            catch (Exception ex)
            {
                // Covers download IOExceptions, verify InvalidDataExceptions, and install failures
                // that were rolled back or happened before the rename.
                Log.Write("ÉCHEC", ex);
                TopMost = false;
                MessageBox.Show(this, Strings.Failure(ex.Message, Log.Path),
                    Strings.FailureTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            finally
            {
                // Deleting the temp zip is best effort; a failure here must not replace the result
                // already shown.
                try { if (File.Exists(zip)) File.Delete(zip); } catch { /* nettoyage */ }
            }
        }

        /// <summary>
        /// Attend que TOUTES les fenêtres AutoCAD soient fermées, processus
        /// inclus. Le PID transmis sert d'attente initiale ; les autres
        /// instances sont ensuite surveillées par nom de processus.
        /// </summary>
        private void WaitForAutoCad(int pid, IProgress<Status> progress, CancellationToken ct)
        {
            // Runs on a pool thread in two phases. First it polls the given PID every 400 ms. Then
            // it polls every acad process in the session every 700 ms until none remain or the
            // user forces the install. Cancellation surfaces as OperationCanceledException.
            if (pid > 0)
            {
                Process acad = null;
                // GetProcessById throws ArgumentException when no process has that PID, so an
                // AutoCAD that has already exited skips the first phase.
                try { acad = Process.GetProcessById(pid); }
                catch (ArgumentException) { /* déjà fermé */ }
                catch (InvalidOperationException) { /* idem */ }
                if (acad != null)
                {
                    using (acad)
                    {
                        Log.Write("WAIT: attente du PID " + pid);
                        // Cancellation is checked on each 400 ms pass, so Cancel takes effect
                        // within about that time.
                        while (!acad.HasExited)
                        {
                            ct.ThrowIfCancellationRequested();
                            Thread.Sleep(400);
                        }
                        Log.Write("WAIT: PID " + pid + " terminé");
                    }
                }
            }

            // Autres instances AutoCAD encore ouvertes (l'utilisateur peut en
            // avoir plusieurs).
            bool waitingLogged = false;       // première ligne du journal seulement
            bool forceOffered = false;        // proposition d'installer quand même, une fois
            // The "install anyway" offer appears once ForceOfferAfter (3 minutes) has elapsed
            // since the by-name wait began.
            DateTime waitStarted = DateTime.UtcNow;
            // Leaves only when the count reaches 0, on a forced install, or through the
            // cancellation exception.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                string remaining;
                int n = DescribeRunningAutoCad(out remaining);
                // DescribeRunningAutoCad also returns 0 when it cannot list processes, so such a
                // failure ends the wait.
                if (n == 0) break;

                if (!waitingLogged)
                {
                    Log.Write("WAIT: instance(s) AutoCAD encore ouverte(s) : " + remaining);
                    waitingLogged = true;
                }

                // L'utilisateur a explicitement demandé d'installer quand même.
                if (_forceInstall)
                {
                    Log.Write("WAIT: installation forcée par l'utilisateur malgré : " + remaining);
                    // The flag is read only while instances remain. With none left, the loop has
                    // already broken above.
                    return;
                }

                // forceOffered makes the log line and the switch to the "stuck" text happen once.
                // Every later pass reports the stuck text with OfferForce set, refreshed with the
                // current process list.
                if (!forceOffered && DateTime.UtcNow - waitStarted >= ForceOfferAfter)
                {
                    forceOffered = true;
                    Log.Write("WAIT: attente > " + (int)ForceOfferAfter.TotalMinutes +
                              " min — proposition d'installer quand même. Encore présents : " + remaining);
                }
                progress.Report(forceOffered
                    ? new Status(Strings.WaitingHeader, Strings.WaitingStuck(Shorten(remaining)), -1, true)
                    : new Status(Strings.WaitingHeader, Strings.WaitingOtherInstances, -1));
                Thread.Sleep(700);
            }
        }

        /// <summary>
        /// Strings longer than 110 characters are cut to 107 plus an ellipsis, so a 200-character
        /// list becomes 108. Null and empty strings are returned unchanged.
        /// </summary>
        private static string Shorten(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= 110) return s;
            return s.Substring(0, 107) + "…";
        }

        /// <summary>
        /// Processus acad.exe de la session COURANTE (avec ou sans fenêtre),
        /// PID et MainWindowTitle dans <paramref name="description"/>.
        /// </summary>
        internal static int DescribeRunningAutoCad(out string description)
        {
            // Builds a list such as "PID 1234 « title », PID 5678 (sans fenêtre)" and returns the
            // count. RunTrust also uses it to refuse a repair while AutoCAD runs.
            StringBuilder sb = new StringBuilder();
            int n = 0;
            Process[] procs;
            // GetProcessesByName takes the name without ".exe".
            try { procs = Process.GetProcessesByName("acad"); }
            catch (Exception e)
            {
                Log.Write("WAIT: énumération d'acad.exe impossible", e);
                description = "";
                return 0;
            }
            int ourSession;
            // Session of this process. If it is unreadable, -1 turns the session filter off and
            // every acad process counts.
            try { using (Process me = Process.GetCurrentProcess()) ourSession = me.SessionId; }
            catch { ourSession = -1; }
            try
            {
                foreach (Process p in procs)
                {
                    // Processes in other sessions are skipped. When a process's SessionId cannot
                    // be read, it is counted, so the wait goes on rather than ending early.
                    try { if (ourSession >= 0 && p.SessionId != ourSession) continue; }
                    catch { /* SessionId indisponible : on garde le processus */ }
                    n++;
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append("PID ").Append(p.Id);
                    try
                    {
                        string t = p.MainWindowTitle;
                        if (!string.IsNullOrEmpty(t)) sb.Append(" « ").Append(t).Append(" »");
                        else sb.Append(" (sans fenêtre)");
                    }
                    catch { /* titre illisible, on continue */ }
                }
            }
            finally
            {
                // Disposes every Process returned, including those skipped for their session.
                foreach (Process p in procs) p.Dispose();
            }
            description = sb.ToString();
            return n;
        }

        private void Render(Status s)
        {
            // Runs on the UI thread only. The header is always replaced, while a null Detail keeps
            // the previous text. A negative percent switches to marquee; otherwise the value is
            // clamped to 0..100, so 130 shows as 100.
            _header.Text = s.Header;
            if (s.Detail != null) _detail.Text = s.Detail;
            if (s.OfferForce && !_force.Visible) _force.Visible = true;
            if (s.Percent < 0)
            {
                _bar.Style = ProgressBarStyle.Marquee;
                return;
            }
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = Math.Max(0, Math.Min(100, s.Percent));
        }
    }

    /// <summary>Journal technique : une ligne horodatée par étape. N'échoue jamais.</summary>
    internal static class Log
    {
        /// <summary>
        /// Lives under the user's local application data folder. Failure messages show this path to
        /// the user.
        /// </summary>
        public static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FentaTec", "FentaTec-Updater.log");
        /// <summary>
        /// Serialises appends from the UI thread and pool threads.
        /// </summary>
        private static readonly object Gate = new object();

        public static void Write(string message)
        {
            Write(message, null);
        }

        public static void Write(string message, Exception e)
        {
            try
            {
                // Each line looks like "yyyy-MM-dd HH:mm:ss  message — exception". The exception
                // part is its full ToString, including the stack trace.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                              "  " + message + (e == null ? "" : " — " + e) + Environment.NewLine;
                lock (Gate)
                {
                    // The folder is created on every write, so a deleted log folder is recreated.
                    // Any error is swallowed below.
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                    File.AppendAllText(Path, line, Encoding.UTF8);
                }
            }
            catch { /* le journal ne doit jamais faire échouer la mise à jour */ }
        }
    }

    internal static class Downloader
    {
        /// <summary>
        /// Écrit <paramref name="url"/> dans <paramref name="path"/> en calculant le SHA-256 au fil
        /// de l'eau. Renvoie l'empreinte en hexadécimal minuscule.
        /// </summary>
        public static string Download(string url, string path, long size,
                                      Action<long, long> progress, CancellationToken ct)
        {
            Log.Write("DOWNLOAD: " + url);
            try
            {
                // WebRequest.Create picks the protocol handler from the URL scheme. Registering
                // Abort on the token below makes Cancel interrupt a read that is blocked on the
                // server.
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                // Annuler interrompt aussi une lecture bloquée sur un serveur muet.
                using (ct.Register(req.Abort))
                using (System.Net.WebResponse resp = req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = File.Create(path))
                using (SHA256 sha = SHA256.Create())
                {
                    // The total prefers the server's Content-Length, then -size, and is 0 when
                    // neither is known.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : size;
                    long received = 0;
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Cancellation is checked after each read, so a cancel between reads stops
                        // the download before more is written.
                        ct.ThrowIfCancellationRequested();
                        dst.Write(buf, 0, n);
                        // The same bytes that go to disk feed the hash incrementally.
                        // TransformFinalBlock with a zero length finishes it so sha.Hash is valid.
                        sha.TransformBlock(buf, 0, n, null, 0);
                        received += n;
                        progress(received, total);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    // BitConverter gives "AB-CD-…", so removing the dashes and lowercasing yields
                    // 64 lowercase hex characters.
                    string hex = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    Log.Write("DOWNLOAD: " + received + " octets reçus, SHA-256 " + hex);
                    return hex;
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // Une lecture interrompue par Annuler reste une annulation.
                ct.ThrowIfCancellationRequested();
                // Any other failure becomes an IOException whose message starts with ErrDownload.
                // The user sees it in the failure dialog.
                throw new IOException(Strings.ErrDownload + " : " + e.Message, e);
            }
        }

        /// <summary>Taille (si connue), empreinte, archive zip, PackageContents.xml à la racine.</summary>
        public static void Verify(string zip, long size, string sha256, string actualSha)
        {
            // Checks run in order: size (only when -size was above 0), hash compared without case,
            // zip readability, then the root entry. Each failure throws InvalidDataException with
            // a French message.
            long actual = new FileInfo(zip).Length;
            if (size > 0 && actual != size) throw new InvalidDataException(Strings.ErrSizeMismatch(size, actual));
            if (!string.Equals(sha256, actualSha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Strings.ErrHashMismatch);
            ZipArchive archive;
            // ZipFile.OpenRead throws InvalidDataException for content that is not a zip. It is
            // rethrown with the user-facing text.
            try { archive = ZipFile.OpenRead(zip); }
            catch (InvalidDataException e) { throw new InvalidDataException(Strings.ErrNotAZip, e); }
            using (archive)
            {
                // GetEntry matches the full entry name, so PackageContents.xml must sit at the
                // archive root, not in a subfolder.
                if (archive.GetEntry("PackageContents.xml") == null)
                    throw new InvalidDataException(Strings.ErrNoPackageContents);
            }
            Log.Write("VERIFY: OK");
        }
    }

    /// <summary>La version précédente n'a pas pu être remise en place : le bundle est absent.</summary>
    internal sealed class RestoreFailedException : Exception
    {
        /// <summary>
        /// Give RestoreFailed the two paths for its manual rename instructions.
        /// </summary>
        public string BackupDir { get; private set; }
        public string BundleDir { get; private set; }

        public RestoreFailedException(string backupDir, string bundleDir, string message, Exception inner)
            : base(message, inner)
        {
            BackupDir = backupDir;
            BundleDir = bundleDir;
        }
    }

    internal static class BundleSwap
    {
        /// <summary>
        /// Extrait l'archive à côté du bundle, renomme le bundle en DIR.bak, met le nouveau en
        /// place, puis supprime DIR.bak. En cas d'échec, DIR.bak reprend sa place.
        /// </summary>
        public static void Install(string zip, string bundleDir, CancellationToken ct)
        {
            // Both work folders are siblings of the bundle: C:\X\Foo.bundle gives Foo.bundle.new
            // and Foo.bundle.bak. Because they share the same parent, each Directory.Move is a
            // rename.
            string staging = bundleDir + ".new";
            string bak = bundleDir + ".bak";
            try
            {
                // Removes a leftover staging folder first, because ExtractToDirectory throws when
                // a target file already exists.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                ZipFile.ExtractToDirectory(zip, staging);
                Log.Write("INSTALL: archive extraite dans " + staging);
                // RunAsync passes CancellationToken.None, so this check never fires on that path.
                ct.ThrowIfCancellationRequested();

                // When false, this is a first install: no backup is made and a failed move is
                // rethrown unchanged.
                bool hadBundle = Directory.Exists(bundleDir);
                if (hadBundle)
                {
                    // Clears an old backup so the rename target is free.
                    if (Directory.Exists(bak)) Directory.Delete(bak, true);
                    // If this rename fails, the current bundle is still untouched. The staging
                    // folder is removed in finally.
                    try { Directory.Move(bundleDir, bak); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        throw new IOException(Strings.ErrLocked(bundleDir), e);
                    }
                }
                // The critical step. If it fails after the backup rename, the backup is renamed
                // back.
                try { Directory.Move(staging, bundleDir); }
                catch (Exception e)
                {
                    if (!hadBundle) throw;
                    Log.Write("INSTALL: échec de la mise en place, restauration de " + bak, e);
                    // If the move back also fails, RestoreFailedException carries the original
                    // message plus the restore error.
                    try { Directory.Move(bak, bundleDir); }
                    catch (Exception e2) { throw new RestoreFailedException(bak, bundleDir, e.Message, e2); }
                    // Restore succeeded, so the user is told the previous version is back.
                    throw new IOException(e.Message + " — " + Strings.ErrRestored, e);
                }
                // The backup is removed only after the new folder is in place. An exception from
                // this delete reaches the caller like any other failure.
                if (hadBundle) Directory.Delete(bak, true);
            }
            finally
            {
                // Runs on every exit. After a successful move the staging folder no longer exists;
                // a failed delete is only logged.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                catch (Exception e) { Log.Write("INSTALL: dossier temporaire non supprimé : " + staging, e); }
            }
        }
    }
    // ─────────────────────────────────────────────────────────────
    // -trust : gestion de TrustedPaths
    // ─────────────────────────────────────────────────────────────
    internal sealed class TrustResult
    {
        /// <summary>
        /// Totals collected by Walk. RunTrust reads ProfilesChanged. Releases holds each release
        /// label once.
        /// </summary>
        public int ProfilesFound;
        public int ProfilesChanged;
        public List<string> Releases = new List<string>();
    }

    /// <summary>
    /// Marque notre dossier bundle comme « chargement fiable » dans AutoCAD,
    /// via la variable de profil TrustedPaths de chaque profil de l'utilisateur.
    /// </summary>
    internal static class TrustManager
    {
        /// <summary>
        /// Walk reads it under HKCU as &lt;release&gt;\ACAD-…\Profiles\&lt;profile&gt;\Variables.
        /// </summary>
        private const string AcadRoot = @"SOFTWARE\Autodesk\AutoCAD";
        private const string TrustedPathsValue = "TRUSTEDPATHS";

        /// <summary>Première version AutoCAD prise en charge.</summary>
        public const int MinYear = 2022;
        /// <summary>
        /// The year given to unknown release keys from R25 upward.
        /// </summary>
        public const int MaxYear = 2026;

        // R<AA>.<J> → millésime commercial (R19.1 → 2014, R24.0 → 2021, …).
        private static readonly Dictionary<string, int> YearByRelease =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "R19.0", 2013 }, { "R19.1", 2014 }, { "R20.0", 2015 }, { "R20.1", 2016 },
            { "R21.0", 2017 }, { "R22.0", 2018 }, { "R23.0", 2019 }, { "R23.1", 2020 },
            { "R24.0", 2021 }, { "R24.1", 2022 }, { "R24.2", 2023 }, { "R24.3", 2024 },
            { "R25.0", 2025 }, { "R25.1", 2026 }, { "R26.0", 2027 },
        };

        /// <summary>Millésime d'une clé de version (0 si non reconnue).</summary>
        public static int YearOf(string releaseKey)
        {
            // Looks up the table first. Otherwise a key of "R" or "r" followed by a number of at
            // least 25.0 maps to MaxYear, and anything else to 0. For example, R24.1 gives 2022,
            // R27.0 gives 2026 and R18.2 gives 0.
            int y;
            if (YearByRelease.TryGetValue(releaseKey, out y)) return y;
            if (releaseKey != null && releaseKey.Length > 1 &&
                (releaseKey[0] == 'R' || releaseKey[0] == 'r'))
            {
                double r;
                if (double.TryParse(releaseKey.Substring(1), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out r) && r >= 25.0)
                    return MaxYear;   // clé future inconnue : traitée comme la dernière connue
            }
            return 0;
        }

        public static TrustResult Apply(string bundleDir)
        {
            return Walk(bundleDir, true);
        }

        public static TrustResult Remove(string bundleDir)
        {
            return Walk(bundleDir, false);
        }

        /// <summary>
        /// Normalizes the bundle path and derives three forms: root, root\... and root\Contents. It
        /// then visits every profile of every ACAD- product of releases mapped to MinYear or later.
        /// A failure in one profile is logged and counted only in ProfilesFound.
        /// </summary>
        private static TrustResult Walk(string bundleDir, bool add)
        {
            TrustResult res = new TrustResult();
            string target = Normalize(bundleDir);
            // In AutoCAD's trusted-path syntax, a trailing "\..." also covers subfolders.
            string wild = target + "\\...";
            string contents = Path.Combine(target, "Contents");

            // The AutoCAD root is opened read-only; writes go through the Profiles key obtained
            // from OpenWritable.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (RegistryKey autocad = baseKey.OpenSubKey(AcadRoot, false))
            {
                if (autocad == null)
                {
                    Log.Write("TRUST: aucune clé HKCU\\" + AcadRoot +
                              " — AutoCAD n'a jamais été lancé par cet utilisateur.");
                    return res;
                }

                foreach (string releaseName in autocad.GetSubKeyNames())
                {
                    int year = YearOf(releaseName);
                    // Unrecognized keys give year 0 and are skipped as well.
                    if (year < MinYear) continue;   // 2021 et antérieurs : sans objet

                    using (RegistryKey rel = autocad.OpenSubKey(releaseName, false))
                    {
                        if (rel == null) continue;
                        foreach (string accVer in rel.GetSubKeyNames())
                        {
                            // Only subkeys whose names begin with ACAD- are treated as product
                            // keys.
                            if (!accVer.StartsWith("ACAD-", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // En écriture si possible, pour pouvoir créer « Variables »
                            // sous un profil qui n'en a pas encore.
                            using (RegistryKey profiles = OpenWritable(rel, accVer + "\\Profiles"))
                            {
                                if (profiles == null) continue;
                                foreach (string profile in profiles.GetSubKeyNames())
                                {
                                    // Counted before the update, so profiles that fail are still
                                    // included in the found total.
                                    res.ProfilesFound++;
                                    string id = releaseName + " (" + year + ") / " + accVer + " / " + profile;
                                    string relLabel = releaseName + " → AutoCAD " + year;
                                    if (!res.Releases.Contains(relLabel)) res.Releases.Add(relLabel);
                                    try
                                    {
                                        bool changed = UpdateProfile(profiles, profile, add,
                                                                     target, wild, contents);
                                        if (changed) { res.ProfilesChanged++; Log.Write("TRUST: " + (add ? "ajouté" : "retiré") + " — " + id); }
                                        else Log.Write("TRUST: déjà à jour — " + id);
                                    }
                                    catch (Exception e)
                                    {
                                        // The error is logged and the loop continues, so one bad
                                        // profile does not stop the others.
                                        Log.Write("TRUST: échec — " + id, e);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Log.Write("TRUST: " + res.ProfilesChanged + " profil(s) modifié(s) sur " +
                      res.ProfilesFound + " trouvé(s) — dossier « " + target + " »");
            return res;
        }

        /// <summary>Lecture-écriture si possible ; lecture seule si l'écriture est refusée.</summary>
        private static RegistryKey OpenWritable(RegistryKey parent, string sub)
        {
            // Tries writable access first. If the key is missing, the read-only retry also returns
            // null and the caller skips it. If writing is denied, the key is opened read-only.
            try
            {
                return parent.OpenSubKey(sub, true) ?? parent.OpenSubKey(sub, false);
            }
            catch (System.Security.SecurityException) { return parent.OpenSubKey(sub, false); }
            catch (UnauthorizedAccessException) { return parent.OpenSubKey(sub, false); }
        }

        /// <returns>true si TrustedPaths a été modifié</returns>
        private static bool UpdateProfile(RegistryKey profiles, string profile,
                                          bool add, string root, string wild, string contents)
        {
            // « Variables » n'existe pas dans un profil frais : on ne le crée
            // QUE pour ajouter.
            using (RegistryKey vars = profiles.OpenSubKey(profile + "\\Variables", true)
                   ?? (add ? profiles.CreateSubKey(profile + "\\Variables") : null))
            {
                // Null only when removing from a profile without Variables, where there is nothing
                // to remove.
                if (vars == null) return false;
                // A missing value, or one that is not a string, both read as "".
                string cur = vars.GetValue(TrustedPathsValue, "") as string ?? "";
                List<string> parts = new List<string>();
                // Splits on ';', trims spaces and quotes, and drops empty items, so ` "C:\A\"
                // ;;D:\B` gives C:\A\ and D:\B.
                foreach (string raw in cur.Split(';'))
                {
                    string p = raw.Trim().Trim('"');
                    if (p.Length > 0) parts.Add(p);
                }

                bool changed = false;
                // On retire les trois formes (racine, racine\... et racine\Contents),
                // comparées après normalisation (casse, « \ »), puis on ajoute
                // racine et racine\... pour l'autorisation.
                changed |= RemoveMatching(parts, root);
                changed |= RemoveMatching(parts, wild);
                changed |= RemoveMatching(parts, contents);
                // Adding always removes existing forms first and appends root and root\... at the
                // end. Repeated applies therefore leave one copy of each, and the value is always
                // rewritten.
                if (add)
                {
                    parts.Add(root);
                    parts.Add(wild);
                    changed = true;
                }
                if (!changed) return false;
                // Written back as REG_SZ joined with ';'. Other entries keep their order but lose
                // surrounding quotes and spaces, e.g. "D:\B;C:\X\Foo.bundle;C:\X\Foo.bundle\...".
                vars.SetValue(TrustedPathsValue, string.Join(";", parts.ToArray()), RegistryValueKind.String);
                return true;
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited, and every duplicate
        /// is removed.
        /// </summary>
        private static bool RemoveMatching(List<string> parts, string target)
        {
            bool any = false;
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                if (SamePath(parts[i], target)) { parts.RemoveAt(i); any = true; }
            }
            return any;
        }

        private static bool SamePath(string a, string b)
        {
            // Compares ordinally without case after normalizing, so "c:/x/foo.bundle/" matches
            // "C:\X\Foo.bundle".
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string p)
        {
            // Trims spaces and quotes, then strips trailing slashes while the path is longer than
            // three characters, so a drive root such as "C:\" keeps its slash. Finally "/" becomes
            // "\", so "C:/X/" gives "C:\X".
            if (string.IsNullOrEmpty(p)) return "";
            string r = p.Trim().Trim('"');
            while (r.Length > 3 && (r.EndsWith("\\", StringComparison.Ordinal) ||
                                    r.EndsWith("/", StringComparison.Ordinal)))
                r = r.Substring(0, r.Length - 1);
            return r.Replace('/', '\\');
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms dialogs and the form need a single-threaded apartment.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Logs the raw arguments joined with spaces, before any parsing.
            Log.Write("START: " + string.Join(" ", args));

            Options opts;
            try { opts = Options.Parse(args); }
            catch (ArgumentException e)
            {
                Log.Write("ARGUMENTS: " + e.Message);
                MessageBox.Show(Strings.BadArguments(e.Message), Strings.AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            // Trust modes run without the mutex and without the form.
            if (opts.Mode != UpdaterMode.Update) return RunTrust(opts);

            // Une seule mise à jour à la fois pour la session.
            bool created;
            // The Local\ prefix scopes the mutex to the current session. If another process
            // already holds it, created is false and this run stops.
            using (Mutex mutex = new Mutex(true, @"Local\FentaTec-Updater", out created))
            {
                if (!created)
                {
                    Log.Write("REFUS: une mise à jour est déjà en cours.");
                    MessageBox.Show(Strings.AlreadyRunning, Strings.AlreadyRunningTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
                UpdateForm form = new UpdateForm(opts);
                // Blocks until the form closes, which happens only from OnShown after RunAsync
                // returns.
                Application.Run(form);
                Log.Write("FIN: code de sortie " + form.ExitCode);
                return form.ExitCode;
            }
        }

        /// <summary>apply et remove sont silencieux (installeur) ; repair parle à l'utilisateur.</summary>
        private static int RunTrust(Options opts)
        {
            // Remove and apply show no dialog and return 0 even if no profile changed, because
            // per-profile errors are only logged. Repair first refuses while any acad process runs
            // in the session, then applies and reports the changed count. Exceptions such as
            // registry access errors return 1, with a dialog only in repair mode.
            bool repair = opts.Mode == UpdaterMode.RepairTrust;
            try
            {
                if (opts.Mode == UpdaterMode.RemoveTrust) { TrustManager.Remove(opts.BundleDir); return 0; }
                if (!repair) { TrustManager.Apply(opts.BundleDir); return 0; }

                string running;
                if (UpdateForm.DescribeRunningAutoCad(out running) > 0)
                {
                    Log.Write("TRUST: réparation refusée, AutoCAD est ouvert : " + running);
                    MessageBox.Show(Strings.TrustAutoCadRunning, Strings.TrustTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
                TrustResult res = TrustManager.Apply(opts.BundleDir);
                MessageBox.Show(Strings.TrustApplied(res.ProfilesChanged), Strings.TrustTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception e)
            {
                Log.Write("TRUST: échec", e);
                if (repair)
                    MessageBox.Show(Strings.TrustFailed(e.Message, Log.Path), Strings.TrustTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
