/*
 * A WPF setup window is built from embedded XAML, lets the user choose a Server or Terminal role,
 * a destination folder and, for Server only, a 7-day demo, then writes the embedded Payload.exe to
 * a fresh temp folder and runs it silently with those choices as switches. Install checks the
 * result by reading resources\installation-role.ini from the destination before it shows the done
 * page. The fields destination, mode, installing, complete and verification are shared by Run's
 * event handlers, SetDestination and Install. Run must load the window before any Find call. A
 * --preview argument saves a PNG of the window, and --verify runs an unattended install that sets
 * the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

/// <summary>
/// Holds one window's state, so each process creates one instance, and Main allows only one process
/// per session.
/// </summary>
internal class Installer
{
    /// <summary>
    /// Set once in Run from the loaded XAML; Find and every handler depend on it.
    /// </summary>
    private Window window;
    /// <summary>
    /// Changed by SetDestination and normalised to a full path at the start of Install, so the
    /// launch path and the post-install checks use the same value.
    /// </summary>
    private string destination;
    private string mode = "server";
    /// <summary>
    /// True only while Install runs; the Closing handler reads it to keep the window open.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Once true, the Install button launches the installed program instead of installing again.
    /// </summary>
    private bool complete;
    /// <summary>
    /// Set only by the --verify path: it skips the running-process check, adds /VERIFYONLY and
    /// writes errors to a file instead of showing a dialog.
    /// </summary>
    private bool verification;
    private CheckBox demo;

    /// <summary>
    /// The as-cast returns null when the name is missing or the element has another type, and
    /// callers dereference the result directly, so a mismatch surfaces as a NullReferenceException.
    /// </summary>
    private T Find<T>(string name) where T : class
    {
        return window.FindName(name) as T;
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // The Local\ prefix scopes the mutex to the current session, and WaitOne(0) tests
        // ownership without waiting.
        using (Mutex mutex = new Mutex(false, "Local\\TallerFixFluentInstaller"))
        {
            if (!mutex.WaitOne(0))
            {
                System.Windows.MessageBox.Show("El instalador ya está abierto.", "TallerFix");
                // This return comes before the try, so ReleaseMutex runs only when this process
                // really owns the mutex.
                return;
            }

            try
            {
                new Installer().Run(args);
            }
            catch (Exception error)
            {
                System.Windows.MessageBox.Show("No se pudo abrir el instalador. " + error.Message, "TallerFix");
            }
            finally
            {
                // Releases ownership so another installer can start once this window has closed.
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Builds the visual tree, wires every handler, applies the command-line modes, and then blocks
    /// in application.Run until the window closes.
    /// </summary>
    private void Run(string[] args)
    {
        Application application = new Application();
        // GetManifestResourceStream returns null for an unknown name, so a missing XAML resource
        // makes Load throw, and Main reports the error.
        using (Stream xaml = Resource("Installer.xaml"))
        {
            window = (Window)XamlReader.Load(xaml);
        }
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);

        foreach (string roleName in new[] { "Server", "Terminal" })
        {
            RadioButton role = Find<RadioButton>(roleName);
            StackPanel cardText = (StackPanel)role.Content;
            // The text panel must be detached from the radio button before it can be placed in the
            // new horizontal panel, because an element can have only one parent.
            role.Content = null;
            ((TextBlock)cardText.Children[0]).Text = roleName == "Server" ? "Servidor" : "Terminal";
            System.Windows.Shapes.Path line = new System.Windows.Shapes.Path {
                Stroke = new SolidColorBrush(Color.FromRgb(200, 224, 245)),
                StrokeThickness = 1.6,
                Data = Geometry.Parse(roleName == "Server"
                    ? "M2 2H30V30H2Z M2 11H30 M2 21H30 M6 6H7 M6 16H7 M6 26H7"
                    : "M1 2H31V23H1Z M16 23V30 M9 30H23"),
                Stretch = Stretch.Uniform
            };
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new Viewbox { Width = 38, Height = 38, Child = line, Margin = new Thickness(0, 0, 22, 0) });
            panel.Children.Add(cardText);
            role.Content = panel;
        }

        // Inserts a numbered 25-pixel circle before each step label; for example, index 2 gives
        // the label "Instalación" and a transparent circle showing "2", while only step 1 gets the
        // blue fill.
        for (int index = 1; index <= 3; index++)
        {
            TextBlock label = Find<TextBlock>("Step" + index);
            label.Text = new[] { "Configuración", "Instalación", "Listo" }[index - 1];
            label.FontSize = 12;
            StackPanel panel = (StackPanel)label.Parent;
            int position = panel.Children.IndexOf(label);
            panel.Children.Insert(position, new Border {
                Width = 25,
                Height = 25,
                CornerRadius = new CornerRadius(13),
                BorderBrush = new SolidColorBrush(Color.FromRgb(105, 141, 170)),
                BorderThickness = new Thickness(1),
                Background = index == 1 ? new SolidColorBrush(Color.FromRgb(0, 149, 250)) : Brushes.Transparent,
                Margin = new Thickness(0, 0, 7, 0),
                Child = new TextBlock { Text = index.ToString(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            });
            label.VerticalAlignment = VerticalAlignment.Center;
        }

        DrawingImage drawing = new DrawingImage(new DrawingGroup { Children = {
            new GeometryDrawing(new LinearGradientBrush(Color.FromRgb(6, 201, 255), Color.FromRgb(0, 82, 196), 45), null, new RectangleGeometry(new Rect(2, 2, 124, 124), 27, 27)),
            new GeometryDrawing(null, new Pen(Brushes.White, 5), new RectangleGeometry(new Rect(33, 18, 62, 94), 10, 10)),
            new GeometryDrawing(Brushes.White, null, Geometry.Parse("M53 19h23v7H53z M78 42a16 16 0 0 0-21 21L43 78a6 6 0 0 0 9 9l16-17a16 16 0 0 0 18-21l-11 11-8-8z")),
            new GeometryDrawing(Brushes.White, null, new EllipseGeometry(new Point(64, 102), 3, 3))
        } });
        // Freezing makes the drawing read-only before the same instance is used for both logos and
        // the window icon.
        drawing.Freeze();
        Find<Image>("Logo").Source = drawing;
        Find<Image>("SmallLogo").Source = drawing;
        window.Icon = drawing;

        destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TALLER FIX");
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\TALLER FIX"))
        {
            if (key != null)
            {
                // GetValue falls back to the default path when the key exists but has no
                // InstallDir value.
                destination = Convert.ToString(key.GetValue("InstallDir", destination));
            }
        }
        // Apart from showing the path, this sets the role radio buttons from any earlier
        // installation found in that folder.
        SetDestination(destination);
        window.Height = 700;

        demo = new CheckBox { Content = "Probar gratis durante 7 días (sin serial)", Foreground = Brushes.White, FontSize = 14, Margin = new Thickness(2, 18, 0, 0) };
        Find<StackPanel>("Configuration").Children.Add(demo);
        Find<RadioButton>("Terminal").Checked += delegate { demo.IsEnabled = false; demo.IsChecked = false; };
        Find<RadioButton>("Server").Checked += delegate { demo.IsEnabled = true; };
        // SetDestination set the role before these Checked handlers were attached, so the checkbox
        // state is synchronised once here.
        demo.IsEnabled = Find<RadioButton>("Server").IsChecked == true;
        Find<Border>("TitleBar").Background = Brushes.Transparent;
        Find<Border>("TitleBar").MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                window.DragMove();
                e.Handled = true;
            }
        };
        Find<Button>("Minimize").Click += delegate { window.WindowState = WindowState.Minimized; };
        Find<Button>("Close").Click += delegate { window.Close(); };
        Find<Button>("Cancel").Click += delegate { window.Close(); };
        // Blocks every way of closing, including the Close and Cancel buttons and the system menu,
        // while an install is running.
        window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (installing) { e.Cancel = true; } };
        Find<Button>("Browse").Click += delegate
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Elegí la carpeta donde se instalará TallerFix";
                dialog.SelectedPath = destination;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SetDestination(dialog.SelectedPath);
                }
            }
        };
        // One button serves two purposes: before completion it starts Install, and afterwards it
        // launches the installed TALLERFIX.exe and closes the window.
        Find<Button>("Install").Click += async delegate
        {
            if (complete)
            {
                try { Process.Start(new ProcessStartInfo(Path.Combine(destination, "TALLERFIX.exe")) { UseShellExecute = true, WorkingDirectory = destination }); window.Close(); } catch (Exception error) { System.Windows.MessageBox.Show("No se pudo abrir TallerFix. " + error.Message, "TallerFix"); }
            }
            else
            {
                await Install();
            }
        };
        if (args.Length == 2 && args[0] == "--preview")
        {
            window.ContentRendered += delegate {
                // Renders the window at 96 DPI, using its actual size in device-independent units,
                // after its first paint.
                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(window);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (FileStream output = File.Create(args[1])) encoder.Save(output);
                window.Close();
            };
        }
        // Runs only when the folder name starts with TallerFix-Installer-Test- and the role is
        // server or terminal; any other arguments open the normal interactive window.
        if (args.Length == 3 && args[0] == "--verify" && Path.GetFileName(args[1]).StartsWith("TallerFix-Installer-Test-"))
        {
            if (args[2] == "server" || args[2] == "terminal")
            {
                verification = true;
                SetDestination(args[1]);
                Find<RadioButton>("Terminal").IsChecked = args[2] == "terminal";
                Find<RadioButton>("Server").IsChecked = args[2] == "server";
                // Installs after the first render and reports 0 for a verified install and 1 for
                // any failure.
                window.ContentRendered += async delegate {
                    await Install();
                    Environment.ExitCode = complete ? 0 : 1;
                    window.Close();
                };
            }
        }

        application.Run(window);
    }

    private void SetDestination(string value)
    {
        destination = value;
        Find<TextBlock>("Destination").Text = value;
        Find<TextBlock>("Destination").ToolTip = value;
        string roleFile = Path.Combine(value, "resources", "installation-role.ini");
        // The pattern is case-insensitive and multiline, so any line such as "Role = Terminal"
        // counts; a missing file or any other role selects Server.
        bool terminal = File.Exists(roleFile) && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(roleFile), @"(?im)^role\s*=\s*terminal\s*$");
        Find<RadioButton>("Terminal").IsChecked = terminal;
        Find<RadioButton>("Server").IsChecked = !terminal;
    }

    private async Task Install()
    {
        string temp = null;
        string payload = null, demoOption = null, checkFile = null;
        try
        {
            destination = Path.GetFullPath(destination);
            // Rejects a quote, a UNC path or a drive root; for example, "C:\" trims to "C:", which
            // equals the trimmed root "C:", so it is refused.
            if (destination.IndexOf('"') >= 0 || destination.StartsWith(@"\\") || destination.TrimEnd('\\') == Path.GetPathRoot(destination).TrimEnd('\\')) throw new Exception("Elegí una carpeta local para TallerFix, no la raíz del disco.");
            if (!verification)
            {
                foreach (Process running in Process.GetProcessesByName("TALLERFIX"))
                {
                    // The first matching process is disposed and then stops the install, so one
                    // running copy is enough to block it.
                    running.Dispose();
                    throw new Exception("Cerrá TallerFix antes de instalar la actualización.");
                }
            }
            // The role is read here, before the configuration page is hidden, and fixes the
            // switches and the checks that follow.
            mode = Find<RadioButton>("Terminal").IsChecked == true ? "terminal" : "server";
            installing = true;
            Find<Button>("Install").IsEnabled = false;
            Find<Button>("Cancel").IsEnabled = false;
            Find<Button>("Close").IsEnabled = false;
            Find<StackPanel>("Configuration").Visibility = Visibility.Collapsed;
            Find<StackPanel>("ProgressPage").Visibility = Visibility.Visible;
            Find<TextBlock>("Step2").Foreground = new SolidColorBrush(Color.FromRgb(98, 198, 255));
            // The "N" format gives 32 hex digits with no dashes, so each run gets its own folder
            // under the temp path.
            temp = Path.Combine(Path.GetTempPath(), "TallerFix-Setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            payload = Path.Combine(temp, "install.exe");
            // Copying the payload on a pool thread keeps the UI responsive.
            await Task.Run(delegate
            {
                using (Stream source = Resource("Payload.exe"))
                using (FileStream output = File.Create(payload))
                    source.CopyTo(output);
            });
            Find<TextBlock>("ProgressDetail").Text = "Instalando archivos y creando accesos directos…";
            // A checked demo box still counts as "0" for Terminal.
            bool demoEnabled = mode == "server" && demo.IsChecked == true;
            demoOption = demoEnabled ? "1" : "0";
            checkFile = Path.Combine(destination, "resources", "installation-role.ini");
            int code = await Task.Run(delegate
            {
                // The destination goes last and unquoted, so it can contain spaces; a path with a
                // quote was already rejected.
                ProcessStartInfo start = new ProcessStartInfo(payload, "/S " + (verification ? "/VERIFYONLY " : "") + "/ROLE=" + mode + " /DEMO=" + demoOption + " /D=" + destination);
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process process = Process.Start(start))
                {
                    // Waiting on a pool thread keeps the UI thread free while the installer runs.
                    process.WaitForExit();
                    return process.ExitCode;
                }
            });
            if (code != 0) throw new Exception("La instalación no pudo completarse (código " + code + "). Revisá los permisos de la carpeta y volvé a intentar.");
            // For example, Terminal without demo needs TALLERFIX.exe, a "role = terminal" line and
            // a "demo = 0" line in the ini; any missing piece counts as a failure even when the
            // exit code was 0.
            if (!File.Exists(Path.Combine(destination, "TALLERFIX.exe")) || !File.Exists(checkFile) || !System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(checkFile), @"(?im)^role\s*=\s*" + mode + @"\s*$") || !System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(checkFile), @"(?im)^demo\s*=\s*" + demoOption + @"\s*$")) throw new Exception("No se pudo verificar el modo y la opción de demo. Volvé a intentar.");
            complete = true;
            Find<StackPanel>("ProgressPage").Visibility = Visibility.Collapsed;
            Find<StackPanel>("DonePage").Visibility = Visibility.Visible;
            Find<TextBlock>("DoneDetail").Text = mode == "terminal" ? "Esta PC se instaló como Terminal. Al abrir, vinculala con el servidor del taller." : "Esta PC se instaló como Servidor. Ya podés abrir el programa y activar tu licencia.";
            // The demo message replaces the role-specific text, and only a Server install can
            // reach it.
            if (demoOption == "1") Find<TextBlock>("DoneDetail").Text = "Al abrir TallerFix comienza tu demo de 7 días, si esta PC todavía no la usó. Después ingresá el serial para seguir con todos tus datos.";
            Find<TextBlock>("Step3").Foreground = new SolidColorBrush(Color.FromRgb(101, 223, 186));
            Find<Button>("Install").Content = "Abrir TallerFix";
            Find<Button>("Cancel").Content = "Finalizar";
        }
        catch (Exception error)
        {
            // Goes back to the configuration page so the user can change settings and try again.
            Find<StackPanel>("ProgressPage").Visibility = Visibility.Collapsed;
            Find<StackPanel>("Configuration").Visibility = Visibility.Visible;
            // In verification mode, complete stays false, so the ContentRendered handler exits
            // with code 1.
            if (verification) File.WriteAllText(Path.Combine(destination, "test-error.txt"), error.ToString()); else System.Windows.MessageBox.Show(window, error.Message, "No se pudo instalar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success and failure alike; after a successful install the re-enabled buttons
            // read "Abrir TallerFix" and "Finalizar".
            installing = false;
            Find<Button>("Install").IsEnabled = true;
            Find<Button>("Cancel").IsEnabled = true;
            Find<Button>("Close").IsEnabled = true;
            // Deletes only a folder with the expected temp prefix, and ignores any error from a
            // locked or already removed file.
            if (temp != null && temp.StartsWith(Path.Combine(Path.GetTempPath(), "TallerFix-Setup-"), StringComparison.OrdinalIgnoreCase))
            {
                try { Directory.Delete(temp, true); } catch { }
            }
        }
    }

    /// <summary>
    /// Looks up a manifest resource by its exact name in the running assembly, returning null when
    /// none matches.
    /// </summary>
    private static Stream Resource(string name)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }
}
