/*
 * Hosts the printer and startup settings dialog, which edits a private copy of the printer
 * profiles and hands the list, the chosen order-print printer id and both checkbox values to the
 * caller's save callback only when Save succeeds. Every add, edit, delete or selection change
 * rebuilds the list view through UpdateList, which also recomputes the summary and button states.
 * Deleting or editing can leave the chosen id pointing at no usable profile, so
 * ClearUnavailableDefault runs first and then clears the id and turns auto-print off. While the
 * testing flag is set, the buttons are disabled and the form refuses to close.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elreza.ShopPC {
    sealed partial class PrinterSettingsDialog : Form {
        readonly List<PrinterProfile> profiles;
        readonly ListView list = new ListView { Location = new System.Drawing.Point(20, 76), Size = new System.Drawing.Size(680, 230), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        readonly Label summary = new Label { Location = new System.Drawing.Point(20, 355), Size = new System.Drawing.Size(680, 24) };
        readonly Label feedback = new Label { Location = new System.Drawing.Point(20, 455), Size = new System.Drawing.Size(680, 44) };
        readonly Button add = ButtonAt("프린터 추가", 560, 24, 140);
        readonly Button edit = ButtonAt("설정 수정", 20, 316, 115);
        readonly Button remove = ButtonAt("삭제", 145, 316, 75);
        readonly Button test = ButtonAt("테스트 출력", 230, 316, 120);
        readonly Button select = ButtonAt("주문 출력으로 지정", 360, 316, 170);
        readonly Button save = ButtonAt("설정 저장", 572, 505, 128);
        readonly Button cancel = ButtonAt("닫기", 474, 505, 88);
        readonly CheckBox automatic = new CheckBox { Text = "새 주문 주문서 자동 출력", AutoSize = true, Location = new System.Drawing.Point(20, 390) };
        readonly CheckBox startup = new CheckBox { Text = "윈도우 로그인 시 자동 실행", AutoSize = true, Location = new System.Drawing.Point(20, 419) };
        /// <summary>
        /// Caller-supplied print action for a single profile.
        /// </summary>
        readonly Func<PrinterProfile, Task> testPrinter;
        /// <summary>
        /// Id of the profile used for order printing; empty or stale values are treated as no
        /// printer once PrinterProfile.Selected finds nothing.
        /// </summary>
        string selectedId;
        bool testing;
        internal PrinterSettingsDialog(List<PrinterProfile> current, string defaultId, bool autoPrint, bool runAtLogin, Func<PrinterProfile, Task> test, Action<List<PrinterProfile>, string, bool, bool> saveSettings) {
            // The dialog works on a new list, so adding, removing or replacing entries never
            // touches the caller's list; Cancel discards everything.
            profiles = new List<PrinterProfile>(current);
            selectedId = defaultId;
            testPrinter = test;
            Text = "우리꺼로 · 프린터·실행 설정";
            ClientSize = new System.Drawing.Size(720, 555);
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            var heading = new Label { Text = "주문서 프린터", AutoSize = true, Location = new System.Drawing.Point(20, 29), ForeColor = System.Drawing.Color.FromArgb(171, 62, 0) };
            list.Columns.Add("프린터 이름", 156);
            list.Columns.Add("연결 방식", 135);
            list.Columns.Add("프린터 / 포트", 234);
            list.Columns.Add("용지", 68);
            list.Columns.Add("상태", 76);
            automatic.Checked = autoPrint;
            startup.Checked = runAtLogin;
            add.Click += (s, e) => EditProfile(null);
            edit.Click += (s, e) => { var item = Highlighted(); if (item != null) EditProfile(item); };
            remove.Click += (s, e) => {
                var item = Highlighted();
                // Removal asks for confirmation, and a missing highlight or a No answer leaves the
                // list unchanged.
                if (item == null || MessageBox.Show(this, "‘" + item.Name + "’을(를) 목록에서 삭제할까요?", "프린터 삭제", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                profiles.Remove(item);
                // Deleting the order-print printer must also drop the chosen id and auto-print
                // before the list is redrawn.
                ClearUnavailableDefault();
                UpdateList(selectedId);
            };
            select.Click += (s, e) => {
                var item = Highlighted();
                // Disabled profiles cannot become the order-print printer.
                if (item == null || !item.Enabled) return;
                selectedId = item.Id;
                UpdateList(selectedId);
            };
            // The constructor parameter named test shadows the button field, so the field needs
            // the this. prefix here and in the control list.
            this.test.Click += async (s, e) => await PrintTest();
            save.Click += (s, e) => {
                // Auto-print without a usable printer is refused before anything is saved.
                if (automatic.Checked && PrinterProfile.Selected(profiles, selectedId) == null) { feedback.Text = "자동 출력에 사용할 프린터를 먼저 지정해 주세요."; return; }
                try {
                    saveSettings(profiles, selectedId, automatic.Checked, startup.Checked);
                    // Setting DialogResult closes the modal dialog; it is reached only when
                    // saveSettings returns without throwing.
                    DialogResult = DialogResult.OK;
                } catch { feedback.Text = "설정을 저장하지 못했습니다. 다시 시도해 주세요."; }
            };
            list.SelectedIndexChanged += (s, e) => UpdateButtons();
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;
            // Closing is blocked while a test print runs, which also covers Escape and the
            // title-bar close box.
            FormClosing += (s, e) => { if (testing) e.Cancel = true; };
            Controls.AddRange(new Control[] { heading, list, add, edit, remove, this.test, select, summary, automatic, startup, feedback, save, cancel });
            UpdateList(selectedId);
        }
        static Button ButtonAt(string text, int left, int top, int width) { return new Button { Text = text, Location = new System.Drawing.Point(left, top), Size = new System.Drawing.Size(width, 33) }; }
        PrinterProfile Highlighted() { return list.SelectedItems.Count == 0 ? null : (PrinterProfile)list.SelectedItems[0].Tag; }
        /// <summary>
        /// Rebuilds every row from profiles and reselects the row whose Id equals highlightId,
        /// which may differ from the order-print id. It also clears the feedback text.
        /// </summary>
        void UpdateList(string highlightId) {
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var profile in profiles) {
                // For example, an enabled profile whose Id equals selectedId shows the order-print
                // status, other enabled ones show in use, and disabled ones show unused whatever
                // the id.
                string status = profile.Enabled ? (profile.Id == selectedId ? "주문 출력" : "사용") : "미사용";
                var item = new ListViewItem(new[] { profile.Name, profile.Connection, profile.Address, profile.Paper + "mm", status }) { Tag = profile };
                list.Items.Add(item);
                if (profile.Id == highlightId) item.Selected = true;
            }
            list.EndUpdate();
            var configured = PrinterProfile.Selected(profiles, selectedId);
            summary.Text = configured == null ? "주문 출력 프린터를 지정해 주세요." : "주문 출력 프린터   " + configured.Name;
            feedback.Text = String.Empty;
            UpdateButtons();
        }
        /// <summary>
        /// Add, Save and Close depend only on testing; Edit and Delete also need a highlighted row;
        /// Select and Test additionally need that profile to be enabled.
        /// </summary>
        void UpdateButtons() {
            var item = Highlighted();
            add.Enabled = !testing;
            edit.Enabled = remove.Enabled = !testing && item != null;
            select.Enabled = test.Enabled = !testing && item != null && item.Enabled;
            save.Enabled = cancel.Enabled = !testing;
        }
        /// <summary>
        /// Turning auto-print off here keeps the Save check from rejecting a state the user did not
        /// create.
        /// </summary>
        void ClearUnavailableDefault() {
            if (PrinterProfile.Selected(profiles, selectedId) != null) return;
            selectedId = String.Empty;
            automatic.Checked = false;
        }
        /// <summary>
        /// Builds a modal editor; a null previous means adding, otherwise the confirmed result
        /// replaces previous at its list position.
        /// </summary>
        void EditProfile(PrinterProfile previous) {
            using (var editor = new Form { Text = previous == null ? "프린터 추가" : "프린터 설정 수정", ClientSize = new System.Drawing.Size(520, 388), Font = Font, AutoScaleMode = AutoScaleMode.Font, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
                var name = new TextBox { Left = 168, Top = 22, Width = 328, MaxLength = 250, Text = previous == null ? String.Empty : previous.Name };
                var connection = Options(64, "Windows 프린터", "시리얼 포트 (ESC/POS)");
                var target = Options(106, PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(value => value).ToArray());
                // The port box is switched to an editable drop-down so unlisted ports can be
                // typed; seven characters fit a name such as COM1234.
                var port = Options(106); port.DropDownStyle = ComboBoxStyle.DropDown; port.MaxLength = 7; port.Width = 220;
                var refreshPort = ButtonAt("새로 고침", 396, 105, 100); refreshPort.Height = 26;
                var baud = Options(148, PrinterProfile.BaudRates.Cast<object>().ToArray());
                var paper = Options(190, "80mm", "58mm");
                var targetLabel = LabelAt("Windows 프린터", 106);
                var baudLabel = LabelAt("통신 속도 (bps)", 148);
                var enabled = new CheckBox { Text = "이 프린터 사용", Left = 168, Top = 231, AutoSize = true, Checked = previous == null || previous.Enabled };
                var hint = new Label { Left = 24, Top = 265, Width = 472, Height = 54 };
                var apply = ButtonAt("확인", 368, 330, 128);
                var cancel = ButtonAt("취소", 268, 330, 88);
                // A saved Windows printer name is added to the choices even if it is no longer
                // installed, so the existing setting stays selected.
                SelectExisting(target, previous != null && !previous.Serial ? previous.Target : String.Empty);
                port.Text = previous != null && previous.Serial ? previous.Target : String.Empty;
                // Captured by the lambdas below, so refreshPorts replacing it is seen by later
                // hint updates.
                string[] detectedPorts = new string[0];
                // New profiles and Windows-printer profiles start at 9600 bps.
                baud.SelectedItem = previous != null && previous.Serial ? previous.BaudRate : 9600;
                paper.SelectedIndex = previous != null && previous.Paper == "58" ? 1 : 0;
                cancel.DialogResult = DialogResult.Cancel;
                editor.AcceptButton = apply;
                editor.CancelButton = cancel;
                // Does nothing outside serial mode. Apply follows PrinterProfile.IsSerialPort, and
                // the hint checks in order: a valid port not found by detection, then non-empty
                // invalid text, then no detected ports, then the default prompt.
                Action updatePortHint = () => {
                    if (connection.SelectedIndex != 1) return;
                    var value = port.Text.Trim();
                    bool valid = PrinterProfile.IsSerialPort(value);
                    apply.Enabled = valid;
                    if (valid && !detectedPorts.Contains(value, StringComparer.OrdinalIgnoreCase)) hint.Text = "직접 지정한 COM 포트입니다. 프린터를 추가한 뒤 테스트 출력으로 연결을 확인하세요.";
                    else if (value.Length > 0 && !valid) hint.Text = "장치 관리자에 표시된 번호를 COM3처럼 입력하세요.";
                    else if (detectedPorts.Length == 0) hint.Text = "자동 검색에서 확인된 COM 포트가 없습니다.\n장치 관리자에 표시된 프린터의 COM 번호를 직접 입력하거나 새로 고침을 누르세요.";
                    else hint.Text = "목록에서 프린터의 COM 포트를 선택하거나 직접 입력하세요.";
                };
                // Keeps the typed or saved port text across the item reload, then reevaluates the
                // hint against the new detection result.
                Action refreshPorts = () => {
                    var previousPort = port.Text;
                    detectedPorts = SerialPrinterPorts.Discover();
                    port.BeginUpdate();
                    port.Items.Clear();
                    port.Items.AddRange(detectedPorts);
                    port.Text = previousPort;
                    port.EndUpdate();
                    updatePortHint();
                };
                // Swaps the target field between the printer list and the port controls; leaving
                // serial mode re-enables Apply, which port validation may have disabled.
                Action showConnection = () => {
                    bool serial = connection.SelectedIndex == 1;
                    targetLabel.Text = serial ? "COM 포트" : "Windows 프린터";
                    target.Visible = !serial;
                    port.Visible = refreshPort.Visible = baudLabel.Visible = baud.Visible = serial;
                    if (serial) refreshPorts();
                    else { apply.Enabled = true; hint.Text = "Windows에 설치된 프린터를 선택하세요."; }
                };
                port.TextChanged += (s, e) => updatePortHint();
                refreshPort.Click += (s, e) => refreshPorts();
                connection.SelectedIndexChanged += (s, e) => showConnection();
                // Set after the handler is attached so showConnection runs once for the initial
                // mode; the box starts at index -1, so both 0 and 1 raise the event.
                connection.SelectedIndex = previous != null && previous.Serial ? 1 : 0;
                apply.Click += (s, e) => {
                    bool serial = connection.SelectedIndex == 1;
                    string chosenTarget = serial ? port.Text.Trim() : target.SelectedItem as string ?? String.Empty;
                    // Editing keeps the old Id; a new profile gets a GUID in N format, 32 hex
                    // digits without hyphens.
                    var profile = new PrinterProfile(previous == null ? Guid.NewGuid().ToString("N") : previous.Id, name.Text.Trim(), chosenTarget, paper.SelectedIndex == 1 ? "58" : "80", serial, (int)baud.SelectedItem, enabled.Checked);
                    if (!profile.Valid) { hint.Text = profile.Name.Length == 0 ? "프린터 이름을 입력해 주세요." : "연결할 프린터 또는 COM 포트를 선택해 주세요."; return; }
                    // A second profile with the same connection kind and the same target, compared
                    // case-insensitively, is rejected, so com3 and COM3 count as one port.
                    if (profiles.Any(other => other.Id != profile.Id && other.Serial == profile.Serial && String.Equals(other.Target, profile.Target, StringComparison.OrdinalIgnoreCase))) { hint.Text = "이 프린터 또는 COM 포트는 이미 등록되어 있습니다."; return; }
                    // If previous is no longer in the list, the result is appended instead.
                    int index = previous == null ? -1 : profiles.IndexOf(previous);
                    if (index < 0) profiles.Add(profile);
                    else profiles[index] = profile;
                    // The first profile added becomes the order-print printer automatically when
                    // it is enabled.
                    if (previous == null && profiles.Count == 1 && profile.Enabled) selectedId = profile.Id;
                    ClearUnavailableDefault();
                    UpdateList(profile.Id);
                    // Closing the editor only after the list update means a rejected input keeps
                    // the editor open with its hint.
                    editor.DialogResult = DialogResult.OK;
                };
                editor.Controls.AddRange(new Control[] { LabelAt("프린터 이름", 22), name, LabelAt("연결 방식", 64), connection, targetLabel, target, port, refreshPort, baudLabel, baud, LabelAt("용지 폭", 190), paper, enabled, hint, apply, cancel });
                editor.ShowDialog(this);
            }
        }
        /// <summary>
        /// DropDownList limits the box to its entries; entries are plain objects so both strings
        /// and baud numbers fit.
        /// </summary>
        static ComboBox Options(int top, params object[] entries) {
            var box = new ComboBox { Left = 168, Top = top, Width = 328, DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(entries);
            return box;
        }
        /// <summary>
        /// The four-pixel offset lines each label up with the control placed at the same top.
        /// </summary>
        static Label LabelAt(string text, int top) { return new Label { Text = text, Left = 24, Top = top + 4, Width = 138, Height = 24 }; }
        static void SelectExisting(ComboBox field, string previous) {
            // An empty value leaves the box with no selection.
            if (previous.Length == 0) return;
            if (!field.Items.Contains(previous)) field.Items.Add(previous);
            field.SelectedItem = previous;
        }
    }
}
