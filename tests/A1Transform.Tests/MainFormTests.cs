/*
 * Drives the main window through reflection, reading its private controls by field name and
 * calling its private handlers, while a Hub on the loopback port stands in for the device. Each
 * test gets a fresh, shown window from Open, and Close also stops any hub the test started.
 * PumpUntil waits for the window's background work by keeping the message loop turning until a
 * condition holds or a deadline fails the test. Run and Search share the setup: hub, firmware
 * file, IP and start address, then a press of the search button.
 */
namespace A1Transform {
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using NUnit.Framework;

    [TestFixture]
    public class MainFormTests {

        private Form _form;
        private Hub _hub;

        [SetUp]
        public void Open() {
            // The second argument lets Activator use a non-public parameterless constructor;
            // GetType with true throws if the type cannot be found.
            this._form = (Form)Activator.CreateInstance(Type.GetType("A1Transform.MainForm, A1Transform", true), true);
            this._form.Show();
        }

        [TearDown]
        public void Close() {
            this._form.Close();
            if (this._hub != null) {
                this._hub.Stop();
            }
        }

        /// <summary>
        /// A wrong field name makes GetField return null and this call throw
        /// NullReferenceException; a wrong T gives InvalidCastException.
        /// </summary>
        private T Get<T>(string name) {
            return (T)this._form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this._form);
        }

        private string Status {
            get { return this.Get<ToolStripStatusLabel>("toolStripStatusLabel1").Text; }
        }

        /// <summary>
        /// Polls every 10 ms and runs Application.DoEvents so the form's handlers and UI updates
        /// proceed on this thread; past the deadline, Assert.Less fails and reports the current
        /// status.
        /// </summary>
        private void PumpUntil(Func<bool> done, int seconds) {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done()) {
                Assert.Less(DateTime.Now, end, "timed out; status: " + this.Status);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // A firmware file: 3-byte load address 0, program address and size at 57..63, the bytes
        // 253 and 254 (the passport's address and type A1D once written at 0), a last byte that
        // makes the sum 0 mod 256.
        private static byte[] Image(int length, byte address) {
            // Byte i holds i*7 mod 256, so byte 100 is 700 - 512 = 188, a nonzero value that
            // FailedProgrammingRestoresPassport can change by writing 0.
            byte[] image = new byte[length];
            for (int i = 0; i < length; i++) {
                image[i] = (byte)(i * 7);
            }
            image[57] = image[58] = image[59] = 0;
            // For length 320 this puts 95 at 60 and 160 at 62, and 65 + 95 + 160 gives back the
            // file length.
            BitConverter.GetBytes((ushort)(length - 65 - length / 2)).CopyTo(image, 60);
            BitConverter.GetBytes((ushort)(length / 2)).CopyTo(image, 62);
            image[253] = address;
            image[254] = 112;
            // Zeroed first so the old i*7 value stays out of the sum; the negated sum then brings
            // the total to 0 mod 256.
            image[length - 1] = 0;
            image[length - 1] = (byte)-image.Sum(b => b);
            return image;
        }

        private void Choose(byte[] image) {
            // The name depends only on the length, so images of equal length share one file.
            string file = Path.Combine(Path.GetTempPath(), "a1-" + image.Length + ".bin");
            File.WriteAllBytes(file, image);
            this.Get<OpenFileDialog>("FD").FileName = file;
            // LoadProgram is private, so it is invoked through reflection after the file name has
            // been set on FD.
            this._form.GetType().GetMethod("LoadProgram", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this._form, null);
            this.PumpUntil(() => this.Status != "Проверка программы...", 5);
        }

        // Runs find and transform; meanwhile is called at each turn of the message loop.
        private string Run(byte start, byte device, byte address, int length, Action meanwhile) {
            // Type code 113 is what the later checks of Memory[254] expect back after a failure,
            // while Image writes 112 there.
            this._hub = new Hub(device, 113);
            this._hub.Start();
            this.Choose(Image(length, address));
            Assert.AreEqual("Программа выбрана.", this.Status);
            this.Get<TextBox>("IPTextBox").Text = "127.0.0.1";
            this.Get<NumericUpDown>("BusAddressUpDown").Value = start;
            this.Get<Button>("button2").PerformClick();
            Label result = this.Get<Label>("label4");
            this.PumpUntil(() => {
                meanwhile();
                // Done when label4 ends with a full stop and does not start with "Кратко", and
                // button2 is back to "Найти...".
                return result.Text.EndsWith(".") && !result.Text.StartsWith("Кратко") && this.Get<Button>("button2").Text == "Найти...";
            }, 180);
            return result.Text;
        }

        [Test]
        public void ChosenImageIsTaken() {
            this.Choose(Image(300, 1));
            Assert.AreEqual("Программа выбрана.", this.Status);
            Assert.AreEqual("a1-300.bin", this.Get<TextBox>("textBox2").Text);
            Assert.IsTrue(this.Get<GroupBox>("HardwareUIBlock").Enabled);
        }

        [Test]
        public void DamagedImageIsRefused() {
            byte[] badsum = Image(300, 1);
            badsum[100]++;
            byte[] badlength = Image(301, 1);
            // Raising the size field at 62 breaks the 65 + fields = length relation; lowering the
            // last byte by the same 1 keeps the sum at 0, so only the size is wrong.
            badlength[62]++;
            badlength[300]--;
            foreach (byte[] image in new[] { badsum, badlength }) {
                // A good image is taken first each time, so the asserts show that a refusal also
                // clears the file box and disables the group that the good image enabled.
                this.Choose(Image(300, 1));
                this.Choose(image);
                Assert.AreEqual(new InvalidDataException().Message, this.Status);
                Assert.AreEqual(string.Empty, this.Get<TextBox>("textBox2").Text);
                Assert.IsFalse(this.Get<GroupBox>("HardwareUIBlock").Enabled);
            }
        }

        [Test]
        public void FoundDeviceIsTransformed() {
            byte[] image = Image(320, 3);
            // the hub answers the first status poll after MPC only after the receive timeout
            bool held = false;
            // The search starts at 2, the device sits at 3 and the image passport also names 3.
            Assert.AreEqual("Трансформирован в A1D, адрес 3.", this.Run(2, 3, 3, 320, () => {
                if (!held && this.Get<Label>("label4").Text.StartsWith("Кратко")) {
                    held = true;
                    Thread.Sleep(100);
                    // Serve takes this same lock around each Answer, so holding it keeps the hub
                    // from answering for 1.5 seconds; held limits this to one time.
                    lock (this._hub) {
                        Thread.Sleep(1500);
                    }
                }
            }));
            Assert.AreEqual("Операция выполнена.", this.Status);
            // Every byte except the final checksum byte that Image adds must have reached the
            // hub's memory.
            CollectionAssert.AreEqual(image.Take(319), this._hub.Memory.Take(319));
        }

        [Test]
        public void DeviceAtZeroIsReanimated() {
            CheckBox reanimate = this.Get<CheckBox>("ReanimateCheckBox");
            reanimate.Checked = true;
            Assert.AreEqual("Реанимирован A1D, адрес 5.", this.Run(0, 0, 5, 320, () => { }));
        }

        [Test]
        public void ReanimationLocksAddressZeroUnlessShiftHeld() {
            NumericUpDown address = this.Get<NumericUpDown>("BusAddressUpDown");
            CheckBox reanimate = this.Get<CheckBox>("ReanimateCheckBox");
            this.Choose(Image(300, 1));
            address.Value = 7;
            reanimate.Checked = true;
            // Checking reanimate alone forces address 0 and locks the box.
            Assert.AreEqual(0, address.Value);
            Assert.IsFalse(address.Enabled);
            reanimate.Checked = false;
            Assert.AreEqual(1, address.Minimum);
            Assert.AreEqual(1, address.Value);
            Assert.IsTrue(address.Enabled);
            // The key handler is called directly with the form as sender; after it, reanimation
            // still sets 0 but leaves the box enabled.
            this._form.GetType().GetMethod("MainForm_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this._form, new object[] { this._form, new KeyEventArgs(Keys.ShiftKey) });
            reanimate.Checked = true;
            Assert.AreEqual(0, address.Value);
            Assert.IsTrue(address.Enabled);
        }

        [Test]
        public void FailedProgrammingRestoresPassport() {
            // 66000 bytes run past the hub's 65536-byte Memory, whose block write then answers
            // with an error, yet byte 65535 must hold the image's value and bytes 253 and 254
            // their old address and type.
            Assert.AreEqual("Сбой трансформации.", this.Run(3, 3, 3, 66000, () => { }));
            Assert.AreEqual(113, this._hub.Memory[254]);
            Assert.AreEqual(3, this._hub.Memory[253]);
            Assert.AreEqual(Image(66000, 3)[65535], this._hub.Memory[65535]);
            // in a new window with a new hub, a written byte that the memory no longer holds fails the check
            this.Close();
            this.Open();
            Assert.AreEqual("Сбой трансформации.", this.Run(3, 3, 3, 320, () => {
                if (this.Status == "Проверка...") {
                    // Byte 100 was written as 188, so zeroing it during the check makes memory
                    // differ from what was written.
                    this._hub.Memory[100] = 0;
                }
            }));
            Assert.AreEqual(113, this._hub.Memory[254]);
        }

        /// <summary>
        /// Pumps messages for one second after the click so that the search is already under way
        /// when the test acts.
        /// </summary>
        private void Search(byte start) {
            this._hub = new Hub(3, 113);
            this._hub.Start();
            this.Choose(Image(320, 3));
            this.Get<TextBox>("IPTextBox").Text = "127.0.0.1";
            this.Get<NumericUpDown>("BusAddressUpDown").Value = start;
            this.Get<Button>("button2").PerformClick();
            DateTime probing = DateTime.Now.AddSeconds(1);
            this.PumpUntil(() => DateTime.Now > probing, 2);
        }

        [Test]
        public void AbortStopsSearch() {
            this.Search(1);
            Button button2 = this.Get<Button>("button2");
            Assert.AreEqual("Прервать", button2.Text);
            button2.PerformClick();
            this.PumpUntil(() => button2.Text == "Найти..." && button2.Enabled, 15);
            Assert.IsTrue(this.Get<TextBox>("IPTextBox").Enabled && this.Get<Button>("button1").Enabled);
            Assert.IsTrue(this.Get<NumericUpDown>("BusAddressUpDown").Enabled && this.Get<CheckBox>("ReanimateCheckBox").Enabled);
            // Aborting keeps the start address that was set.
            Assert.AreEqual(1, this.Get<NumericUpDown>("BusAddressUpDown").Value);
        }

        [Test]
        public void ClosingStopsSearch() {
            this.Search(2);
            this._form.Close();
            DateTime end = DateTime.Now.AddSeconds(10);
            this.PumpUntil(() => DateTime.Now > end, 11);
            // _curraddr of -1 is taken as the sign that the search did not go on to the device at
            // 3.
            Assert.AreEqual(-1, this.Get<int>("_curraddr"), "the device at the next address was found");
        }

        [Test]
        public void IPAddressIsReadFromBox() {
            this.Choose(Image(320, 3));
            TextBox ip = this.Get<TextBox>("IPTextBox");
            ip.Focus();
            // The commas are turned into dots once focus moves on to button2.
            ip.Text = "127,0,0,1";
            this.Get<Button>("button2").Focus();
            Assert.AreEqual("127.0.0.1", ip.Text);
            ip.Text = "адрес";
            this.Get<Button>("button2").PerformClick();
            this.PumpUntil(() => this.Get<Button>("button2").Text == "Найти...", 5);
            // The expected status is the message of the FormatException that IPAddress.Parse
            // throws for the same text.
            Assert.AreEqual(Assert.Throws<FormatException>(() => IPAddress.Parse("адрес")).Message, this.Status);
            Assert.IsTrue(ip.Enabled && this.Get<Button>("button1").Enabled && this.Get<Button>("button2").Enabled);
        }
    }
}
