/*
 * Keeps an address and an ID in a two-line settings file and uses them to resolve a host, build
 * two UDP datagrams and send them once a second until a reply arrives or the user cancels. The
 * button caption is the shared state: "켜기" means idle and "취소" means an attempt is running. Both
 * the UI thread and the thread-pool callbacks of the two timers read that caption. Each timer is
 * one-shot and is restarted explicitly, so the settings are saved one second after the last edit
 * and a failed send is retried one second later.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;
using System.Timers;

namespace XboxOneRemotePower {
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Created on a worker thread in PowerButton_Click and used by powerTimer's callback; each
        /// new lookup closes and replaces it.
        /// </summary>
        Socket socket;
        /// <summary>
        /// Built together with pingPacket by a successful lookup, and only sent after that lookup
        /// has finished.
        /// </summary>
        private byte[] turnOnPacket;
        private byte[] pingPacket;
        /// <summary>
        /// A relative path, so it resolves against the process's current directory.
        /// </summary>
        private string fileName = "XboxOneRemotePower.settings";
        /// <summary>
        /// Debounces edits: Settings_TextChanged restarts it, and it saves once one second passes
        /// with no new change.
        /// </summary>
        private Timer inputTimer = new Timer(1000);
        private Timer powerTimer = new Timer(1000);
        public MainWindow() {
            InitializeComponent();
            LogToMessageBox("안녕하세요.");
            if (File.Exists(fileName)) {
                LoadSettings();
            }
            else {
                // Creates the file from the text boxes' initial contents, so the next launch takes
                // the LoadSettings branch.
                SaveSettings();
            }
            inputTimer.AutoReset = false;
            inputTimer.Elapsed += (s, e) => {
                // The Elapsed handler runs on a thread-pool thread, which is why SaveSettings
                // marshals to the UI thread.
                this.inputTimer.Stop();
                SaveSettings();
            };
            powerTimer.AutoReset = false;
            powerTimer.Elapsed += (s, e) => {
                byte[] buffer = new byte[256];
                try {
                    // A failed send, such as an unreachable network, also lands in the retry branch.
                    socket.Send(turnOnPacket);
                    socket.Send(pingPacket);
                    // ReceiveTimeout is 3000 ms, so a silent host throws here after three seconds.
                    // One cycle is then about four seconds: one second of timer plus three of
                    // waiting.
                    socket.Receive(buffer);
                    // A reply whose first byte is zero counts as a failure and triggers another
                    // attempt one second later, unless 취소 has returned the button to "켜기".
                    if (buffer[0] > 0) {
                        LogToMessageBox("엑원이 켜졌습니다.");
                        LogToMessageBox("즐겜하세요.");
                        SetPowerButton(false);
                    }
                    else if (this.Dispatcher.Invoke(() => this.powerButton.Content as string != "켜기")) {
                        LogToMessageBox("실패했습니다. 다시 시도합니다.");
                        powerTimer.Start();
                    }
                }
                catch {
                    if (this.Dispatcher.Invoke(() => this.powerButton.Content as string != "켜기")) {
                        LogToMessageBox("실패했습니다. 다시 시도합니다.");
                        powerTimer.Start();
                    }
                }
            };
        }
        private void LoadSettings() {
            // Reads the lines in the same order SaveSettings writes them: address first, then ID.
            StreamReader file = new StreamReader(fileName);
            addressTextBox.Text = file.ReadLine();
            liveIdTextBox.Text = file.ReadLine();
            file.Close();
        }
        private void SaveSettings() {
            // Called from inputTimer's thread-pool callback, and the text boxes may only be read
            // on the UI thread. The file is overwritten, not appended.
            this.Dispatcher.Invoke(() => {
                StreamWriter file = new StreamWriter(fileName, false);
                file.WriteLine(addressTextBox.Text);
                file.WriteLine(liveIdTextBox.Text);
                file.Close();
            });
        }
        private void LogToMessageBox(string s) {
            // Send priority makes the append run before other queued UI work. Invoke also blocks a
            // calling timer thread until the text is shown.
            this.Dispatcher.Invoke(() => {
                messageTextBox.AppendText(s + '\n');
                messageTextBox.ScrollToEnd();
            }, DispatcherPriority.Send);
        }
        private void Settings_TextChanged(object sender, TextChangedEventArgs e) {
            // Stop then Start resets the countdown, so typing three characters within a second
            // still produces a single save.
            this.inputTimer.Stop();
            this.inputTimer.Start();
        }
        private async void PowerButton_Click(object sender, RoutedEventArgs e) {
            if (this.powerButton.Content as string == "켜기") {
                SetPowerButton(true);
                // Both values are read here on the UI thread, because the worker below cannot
                // touch the text boxes.
                string address = addressTextBox.Text;
                string liveId = liveIdTextBox.Text;
                LogToMessageBox("주소를 찾아보겠습니다: " + address);
                if (await Task.Run(() => {
                    try {
                        // Any lookup error, or an empty result where ips[0] throws, ends in the
                        // catch and reports the address as not found.
                        var ips = Dns.GetHostAddresses(address);
                        // The previous attempt's socket is closed before it is replaced.
                        socket?.Close();
                        socket = new Socket(ips[0].AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                        // Connect on a UDP socket only fixes the default destination for Send and
                        // Receive, so no traffic is exchanged yet.
                        socket.Connect(ips[0], 5050);
                        socket.ReceiveTimeout = 3000;
                        UTF8Encoding utf8 = new UTF8Encoding(false);
                        // Generate turn on packet
                        MemoryStream bytesStream = new MemoryStream();
                        BinaryWriter bytesBuilder = new BinaryWriter(bytesStream);
                        bytesBuilder.Write(Convert.ToByte(0));
                        // The length is written as one char encoded in UTF-8, which is a single
                        // byte only for lengths below 128.
                        bytesBuilder.Write(utf8.GetBytes(Convert.ToChar(liveId.Length).ToString()));
                        bytesBuilder.Write(utf8.GetBytes(liveId.ToUpper()));
                        bytesBuilder.Write(Convert.ToByte(0));
                        bytesBuilder.Close();
                        bytesStream.Close();
                        // For a 16-character ASCII ID this is 1 + 1 + 16 + 1 = 19 bytes.
                        byte[] apppacket = bytesStream.ToArray();

                        bytesStream = new MemoryStream();
                        bytesBuilder = new BinaryWriter(bytesStream);
                        bytesBuilder.Write(Convert.ToByte(0xdd));
                        bytesBuilder.Write(Convert.ToByte(0x02));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        // Same length-as-char encoding. With the 19-byte inner packet above,
                        // turnOnPacket is 6 + 19 = 25 bytes.
                        bytesBuilder.Write(utf8.GetBytes(Convert.ToChar(apppacket.Length).ToString()));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(apppacket);
                        bytesBuilder.Close();
                        bytesStream.Close();
                        turnOnPacket = bytesStream.ToArray();

                        bytesStream = new MemoryStream();
                        bytesBuilder = new BinaryWriter(bytesStream);
                        bytesBuilder.Write(Convert.ToByte(0xdd));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x0a));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x04));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x00));
                        bytesBuilder.Write(Convert.ToByte(0x02));
                        bytesBuilder.Close();
                        bytesStream.Close();
                        // A fixed 16-byte datagram that does not depend on the address or the ID.
                        pingPacket = bytesStream.ToArray();
                        return true;
                    }
                    catch {
                        return false;
                    }
                })) {
                    // 취소 during the lookup has already returned the button to "켜기": start nothing.
                    if (this.powerButton.Content as string == "켜기") {
                        return;
                    }
                    LogToMessageBox("주소를 찾았습니다.");
                    LogToMessageBox("엑원 전원을 켜보겠습니다.");
                    // The first send happens one second from now, not immediately.
                    powerTimer.Start();
                    return;
                }
                else {
                    LogToMessageBox("해당 주소를 찾을 수 없습니다.");
                    SetPowerButton(false);
                    return;
                }
            }
            else {
                LogToMessageBox("취소하였습니다.");
                // A callback already inside Receive sees the caption back at "켜기" and neither
                // logs a failure nor restarts the timer.
                powerTimer.Stop();
                SetPowerButton(false);
                return;
            }
        }
        /// <summary>
        /// Called from the timer callback as well as the UI thread, hence Invoke. The text boxes
        /// are locked while running so the settings cannot change under a running attempt.
        /// </summary>
        private void SetPowerButton(bool running) {
            this.Dispatcher.Invoke(() => {
                if (running) {
                    this.powerButton.Content = "취소";
                    addressTextBox.IsEnabled = false;
                    liveIdTextBox.IsEnabled = false;
                }
                else {
                    this.powerButton.Content = "켜기";
                    addressTextBox.IsEnabled = true;
                    liveIdTextBox.IsEnabled = true;
                }
            });
        }
    }
}
