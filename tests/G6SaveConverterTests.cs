/*
 * End-to-end xUnit tests of the converter's WinForms window, with parallel runs turned off because
 * the tests share the process-wide Application state and each run takes Application.OpenForms[0]
 * as its main window. Each test writes its input saves into its own temporary folder, then Run
 * starts the program's Main on an STA thread and runs the test's script inside that message loop.
 * The script drives the window through Pick and Click. These start a timer, press a button, and
 * meet whatever modal window appears: a file dialog is handed to an action, and a message box is
 * read and closed. Convert, Recognise and Padded build on these to read the output file or the
 * input type and mode radios, and to form expected results.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace g6converter.Tests {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    public class G6SaveConverterTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh random folder, and
        /// Dispose removes it.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public G6SaveConverterTests() {
            // Mono's open dialog falls back to the desktop when its last folder is gone, and stops on a message box if that is missing too.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        }

        public void Dispose() {
            // Recursive delete also removes the output files the program wrote beside the inputs.
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void StartOpensTheMainWindow() {
            Run(form => {
                Assert.True(form.Visible);
                Assert.Equal("G6 Save Converter v0.33", form.Text);
                Assert.NotNull(form.Icon);
                // Searching nested containers with Single requires each named control to exist
                // exactly once anywhere in the window.
                foreach (var name in new[] { "textInputBox", "textInputType", "textOutBox", "buttonInBrowse", "buttonOutFile", "radioNDSMode", "radioGBAMode", "radio0", "radio1", "radio2", "radioSav" }) {
                    Assert.Single(form.Controls.Find(name, true));
                }
            });
        }

        [Fact]
        public void BrowseListsSupportedSavesAndNamesTheOutput() {
            var input = this.Save("game.sav", new byte[16]);
            Run(form => {
                string shown = null;
                // The filter box is the one plain ComboBox in DropDownList style, and its text is
                // the selected filter's name. Null from Pick means no message box followed.
                Assert.Null(Pick(form, input, dialog => shown = dialog.Controls.OfType<ComboBox>().Single(box => box.DropDownStyle == ComboBoxStyle.DropDownList && box.GetType() == typeof(ComboBox)).Text));
                Assert.Equal("All supported saves", shown);
                Assert.Equal(input, Find<TextBox>(form, "textInputBox").Text);
                // The output goes in the input's folder under the input's name with extension
                // ".0", so game.sav becomes game.0.
                Assert.Equal(this.InFolder("game.0"), Find<TextBox>(form, "textOutBox").Text);
            });
        }

        [Fact]
        public void BrowseReportsAFileThatCannotBeRead() {
            var input = this.Save("game.sav", new byte[16]);
            Run(form => {
                // An open handle with FileShare.None makes the program's own read fail, while the
                // handle stays open for the whole pick.
                using (File.Open(input, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                    Assert.StartsWith("File could not be read (", Pick(form, input));
                }
                // A failed read leaves the input path unset.
                Assert.Equal("", Find<TextBox>(form, "textInputBox").Text);
            });
        }

        [Fact]
        public void PickingRecognisesTheSaveTypeAndLocksTheMode() {
            Run(form => {
                // Each tuple holds the type text, whether NDS is checked, and whether NDS and GBA
                // are enabled. A 263168-byte .dat (262144 + 1024) locks NDS, and a 132096-byte
                // .dat (131072 + 1024) locks GBA. Any other size leaves both modes free.
                Assert.Equal(("M3 NDS save file", true, true, false), Recognise(form, this.Save("a.dat", new byte[263168])));
                Assert.Equal(("M3 GBA save file", false, false, true), Recognise(form, this.Save("b.dat", new byte[132096])));
                Assert.Equal(("M3 NDS/GBA save file", false, true, true), Recognise(form, this.Save("c.dat", new byte[16])));
                Assert.Equal(("Gameshark GBA snapshot", false, false, true), Recognise(form, this.Save("d.sps", new byte[16])));
                Assert.Equal(("Standard flash cart/VBA save file", false, true, true), Recognise(form, this.Save("e.sav", new byte[16])));
                Assert.Equal(("Action Replay Max DS save file", true, true, false), Recognise(form, this.Save("f.duc", new byte[16])));
                Assert.Equal(("Action Replay Max DS save file (currently broken)", true, true, false), Recognise(form, this.Save("g.dst", new byte[16])));
                // For an unrecognised file only the type text is compared.
                Assert.Equal("Unrecognized format.", Recognise(form, this.Save("h.txt", new byte[16])).Item1);
            });
        }

        [Fact]
        public void OutputTypeRadiosNameTheOutput() {
            var input = this.Save("game.dat", new byte[16]);
            Run(form => {
                Pick(form, input);
                foreach (var extension in new[] { "1", "2", "Sav", "0" }) {
                    Find<RadioButton>(form, "radio" + extension).PerformClick();
                    // ToLowerInvariant turns "Sav" into the ".sav" extension, so the "radioSav"
                    // button gives game.sav.
                    Assert.Equal(this.InFolder("game." + extension.ToLowerInvariant()), Find<TextBox>(form, "textOutBox").Text);
                }
            });
        }

        [Fact]
        public void SavOutputPutsATwoBeforeTheInputsOwnOrAnExistingName() {
            this.Save("game.sav", new byte[16]);
            Run(form => {
                Find<RadioButton>(form, "radioSav").PerformClick();
                Pick(form, this.InFolder("game.sav"));
                // With Sav output, an input already named game.sav is not reused; the output
                // becomes game2.sav.
                Assert.Equal(this.InFolder("game2.sav"), Find<TextBox>(form, "textOutBox").Text);
                Pick(form, this.Save("game.duc", new byte[16]));
                // Switching to .0 and back to Sav makes the name be worked out again for the .duc
                // input. game.sav already exists there, so it again becomes game2.sav.
                Find<RadioButton>(form, "radio0").PerformClick();
                Find<RadioButton>(form, "radioSav").PerformClick();
                Assert.Equal(this.InFolder("game2.sav"), Find<TextBox>(form, "textOutBox").Text);
            });
        }

        [Fact]
        public void SaveTypeSetsTheOutputSize() {
            var input = this.Save("game.sav", new byte[] { 1, 2, 3 });
            Run(form => {
                Find<RadioButton>(form, "radioGBAMode").PerformClick();
                // A 3-byte input still yields a full-size file, so the chosen mode alone sets the
                // length: 131072 bytes for GBA and 262144 for NDS.
                Assert.Equal(131072, this.Convert(form, input).Length);
                Find<RadioButton>(form, "radioNDSMode").PerformClick();
                Assert.Equal(262144, this.Convert(form, input).Length);
            });
        }

        [Fact]
        public void ConvertWritesTheSaveDataOfEachFormat() {
            // Values run 1..251 (i = 251 gives 1), so no data byte is zero and zero padding can't
            // be mistaken for data.
            var data = Enumerable.Range(0, 263168).Select(i => (byte)(i % 251 + 1)).ToArray();
            var marker = new byte[] { 48, 1, 0, 0, 0, 0, 0, 0, 0 };
            Run(form => {
                // A 263168-byte .dat keeps only its first 262144 bytes.
                Assert.Equal(data.Take(262144), this.Convert(form, this.Save("game.dat", data)));
                // From a 600-byte .duc, bytes 500..599 come first in the output and the rest is
                // zero.
                Assert.Equal(Padded(data.Skip(500).Take(100), 262144), this.Convert(form, this.Save("game.duc", data.Take(600).ToArray())));
                // A .dst starts 17 bytes further in, at 517, leaving 83 bytes, and its completion
                // message carries a warning.
                Assert.Equal(Padded(data.Skip(517).Take(83), 262144), this.Convert(form, this.Save("game.dst", data.Take(600).ToArray()), "Conversion completed.\n.dst files might not work"));
                // The .sps output is the bytes after the marker, so the two leading bytes and the
                // marker itself are dropped.
                Assert.Equal(Padded(data.Take(100), 131072), this.Convert(form, this.Save("game.sps", new byte[] { 7, 7 }.Concat(marker).Concat(data.Take(100)).ToArray())));
                Assert.Equal(Padded(data.Take(100), 131072), this.Convert(form, this.Save("game.sav", data.Take(100).ToArray())));
            });
        }

        [Fact]
        public void ConvertRefusesAnUnrecognisedSave() {
            var input = this.Save("game.txt", new byte[16]);
            Run(form => {
                Pick(form, input);
                Assert.Equal("Unrecognized save format.\nNo file generated.", Click(form, "buttonOutFile"));
                Assert.False(File.Exists(this.InFolder("game.0")));
            });
        }

        [Fact]
        public void FailedSpsConversionLeavesNoOutputAndTheNextOneWorks() {
            var input = this.Save("game.sps", new byte[] { 48, 1, 0, 0, 5, 6 });
            Run(form => {
                Pick(form, input);
                // The marker here is cut short after four bytes, so reading fails and no .0 file
                // is written.
                Assert.Equal("Conversion failed.\n.sps could not be read", Click(form, "buttonOutFile"));
                Assert.False(File.Exists(this.InFolder("game.0")));
                // The same path is rewritten with the full marker in the same window, and Convert
                // picks it again.
                this.Save("game.sps", new byte[] { 48, 1, 0, 0, 0, 0, 0, 0, 0, 5, 6 });
                Assert.Equal(Padded(new byte[] { 5, 6 }, 131072), this.Convert(form, input));
            });
        }

        private string InFolder(string name) {
            return Path.Combine(this.folder, name);
        }

        private byte[] Convert(Form form, string input, string message = "Conversion completed.") {
            Pick(form, input);
            Assert.Equal(message, Click(form, "buttonOutFile"));
            // Reading the path shown in the output box also asserts that the file was really
            // written.
            return File.ReadAllBytes(Find<TextBox>(form, "textOutBox").Text);
        }

        private static byte[] Padded(IEnumerable<byte> data, int size) {
            var padded = new byte[size];
            // CopyTo throws if data is longer than size, so expected values can never be silently
            // cut.
            data.ToArray().CopyTo(padded, 0);
            return padded;
        }

        private static (string, bool, bool, bool) Recognise(Form form, string input) {
            Pick(form, input);
            var nds = Find<RadioButton>(form, "radioNDSMode");
            // The result is read straight after the pick, so it reflects how the picked file set
            // the mode controls.
            return (Find<TextBox>(form, "textInputType").Text, nds.Checked, nds.Enabled, Find<RadioButton>(form, "radioGBAMode").Enabled);
        }

        // Picks the input save through the Browse... dialog, handing the dialog to look first;
        // returns the text of the message box that follows, if any.
        private static string Pick(Form form, string input, Action<Form> look = null) {
            return Click(form, "buttonInBrowse", dialog => {
                look?.Invoke(dialog);
                // Of the dialog's combo boxes, only the file-name box has the DropDown style.
                dialog.Controls.OfType<ComboBox>().Single(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = input;
                dialog.Controls.OfType<Button>().Single(button => button.Text == "Open").PerformClick();
            });
        }

        private string Save(string name, byte[] data) {
            var path = this.InFolder(name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static T Find<T>(Form form, string name) where T : Control {
            return (T)form.Controls.Find(name, true).Single();
        }

        // Clicks a button of the form; a dialog it opens is handed to the given action, a message box
        // it opens is closed and its text returned (null when none opens).
        private static string Click(Form form, string button, Action<Form> dialog = null) {
            string message = null;
            // A Windows Forms timer ticks on this UI thread. It keeps ticking inside the modal
            // loop that PerformClick blocks in, which is the only way the test can reach a modal
            // window.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) => {
                // The modal window is taken to be the first visible open form that isn't the main
                // one.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form && open.Visible);
                // A message box is told apart from other dialogs by its private "msgbox_text"
                // field, as found in Mono's MessageBox form.
                var text = box?.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null) {
                    message = (string)text.GetValue(box);
                    // Closing the box ends its modal loop, so PerformClick can return.
                    box.Close();
                } else if (box != null) {
                    dialog(box);
                }
            };
            timer.Start();
            try {
                Find<Button>(form, button).PerformClick();
            } finally {
                // Disposing the timer after the click stops it acting on windows opened later.
                timer.Dispose();
            }
            return message;
        }

        // Starts the program as Program.Main does, runs the script once its window is up, then closes it.
        private static void Run(Action<Form> script) {
            // Written on the UI thread and read after Join, which orders the write before the
            // read.
            Exception error = null;
            var thread = new Thread(() => {
                EventHandler idle = null;
                idle = (sender, e) => {
                    // The handler removes itself first, so the script runs only once even though
                    // Idle fires repeatedly.
                    Application.Idle -= idle;
                    var form = Application.OpenForms[0];
                    try {
                        script(form);
                    } catch (Exception ex) {
                        error = ex;
                    }
                    // Closing the main window ends Application.Run, so Main returns and the thread
                    // finishes.
                    form.Close();
                };
                Application.Idle += idle;
                try {
                    // Main is found by reflection as a non-public static method and invoked with
                    // no arguments.
                    typeof(G6SaveConverter).Assembly.GetType("g6converter.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                } catch (TargetInvocationException ex) {
                    // Invoke wraps exceptions thrown inside Main, so the inner one is kept
                    // instead.
                    error = ex.InnerException;
                }
            }) { IsBackground = true };
            // WinForms and its file dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A window that doesn't close within 60 seconds fails the test instead of hanging the
            // run.
            Assert.True(thread.Join(60000), "the window did not close");
            if (error != null) {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace of the
                // failed assertion.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
    }
}
