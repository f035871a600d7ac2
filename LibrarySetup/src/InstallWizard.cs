/*
 * Runs a six-page setup wizard, or in update mode only its progress and finish pages, collecting a
 * program folder, a book folder and shortcut choices. ShowStep rebuilds the body panel for each
 * page but keeps the input controls, so their text and check state survive moving back and forth.
 * Advance validates the folder pages through Setup, and after the shortcut page RunInstall passes
 * an InstallOptions snapshot to Setup.Install on a separate thread, with progress reported back to
 * the UI. The owner reads AppToLaunch and UpdateFailed once the form has closed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class InstallWizard : Form
{
    private static readonly Color Ink = Color.FromArgb(42, 34, 29);
    private readonly Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(252, 247, 241) };
    private readonly Label stepLabel = new Label();
    private readonly Label brand = new Label();
    private readonly Button back = new Button { Text = "Назад" };
    private readonly Button next = new Button { Text = "Далее" };
    private readonly Button cancel = new Button { Text = "Отмена" };
    private readonly TextBox programPath = new TextBox();
    private readonly TextBox bookPath = new TextBox();
    private readonly CheckBox startShortcut = new CheckBox { Text = "Создать ярлык в меню «Пуск»" };
    private readonly CheckBox desktopShortcut = new CheckBox { Text = "Создать ярлык на рабочем столе" };
    private readonly CheckBox pinStart = new CheckBox { Text = "Закрепить в меню «Пуск»" };
    private readonly CheckBox pinTaskbar = new CheckBox { Text = "Закрепить на панели задач" };
    private readonly CheckBox launch = new CheckBox { Text = "Запустить «Библиотеку»", Checked = true };
    private readonly ProgressBar progress = new ProgressBar { Minimum = 0, Maximum = 100 };
    private readonly Label progressText = new Label();
    private readonly Font headingFont;
    private readonly Font wizardFont;
    /// <summary>
    /// Ratio of the screen's horizontal DPI to 96, applied by Pixels to every size and position:
    /// 1.0 at 96 DPI, 1.5 at 144 DPI.
    /// </summary>
    private readonly float scale;
    /// <summary>
    /// In update mode the wizard opens on the progress page, hides Back and closes itself if
    /// installation fails.
    /// </summary>
    private readonly bool updating;
    /// <summary>
    /// Index of the page on screen, from 0 to 5; Advance and the Back handler both branch on it.
    /// </summary>
    private int step;
    /// <summary>
    /// True while Setup.Install runs; the FormClosing handler cancels every close attempt while it
    /// is set.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Application path taken from the install result, used by the Explorer link and copied to
    /// AppToLaunch on finish.
    /// </summary>
    private string completedApp;
    private string shortcutWarning;

    /// <summary>
    /// Stays null unless the final page is left with the launch box checked.
    /// </summary>
    internal string AppToLaunch { get; private set; }
    internal bool UpdateFailed { get; private set; }

    internal InstallWizard(string programDirectory, string booksDirectory, bool updating)
    {
        this.updating = updating;
        Text = updating ? "Обновление «Библиотеки»" : "Установка «Библиотеки»";
        using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            scale = graphics.DpiX / 96f;
        // Automatic scaling is off because sizes are already multiplied by scale, and scaling both
        // ways would enlarge the layout twice.
        AutoScaleMode = AutoScaleMode.None;
        wizardFont = new Font("Segoe UI", 10);
        headingFont = new Font(wizardFont.FontFamily, 19, FontStyle.Bold);
        Font = wizardFont;
        ForeColor = Ink;
        ClientSize = new Size(Pixels(648), Pixels(443));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        programPath.Text = programDirectory;
        programPath.ReadOnly = bookPath.ReadOnly = true;
        bookPath.Text = booksDirectory;
        // The Start-menu shortcut is preselected when it already exists or when the program folder
        // has no Bookshelf.exe yet; the desktop shortcut only when it already exists.
        startShortcut.Checked = System.IO.File.Exists(Setup.StartShortcut) ||
                                !System.IO.File.Exists(System.IO.Path.Combine(programDirectory, "Bookshelf.exe"));
        desktopShortcut.Checked = System.IO.File.Exists(Setup.DesktopShortcut);

        var header = new Panel { Dock = DockStyle.Top, Height = Pixels(57), BackColor = Color.FromArgb(65, 43, 33) };
        brand.Text = "Библиотека " + LibraryVersion.Number;
        brand.ForeColor = Color.White;
        brand.TextAlign = ContentAlignment.MiddleLeft;
        Place(brand, 24, 0, 420, 57);
        stepLabel.ForeColor = Color.FromArgb(234, 215, 203);
        stepLabel.TextAlign = ContentAlignment.MiddleRight;
        Place(stepLabel, 448, 0, 176, 57);
        header.Controls.AddRange(new Control[] { brand, stepLabel });
        var footer = new Panel { Dock = DockStyle.Bottom, Height = Pixels(61), BackColor = Color.FromArgb(241, 230, 219) };
        Place(back, 282, 12, 100, 36);
        Place(next, 392, 12, 120, 36);
        Place(cancel, 522, 12, 102, 36);
        next.FlatStyle = FlatStyle.Flat;
        next.FlatAppearance.BorderSize = 0;
        next.BackColor = Color.FromArgb(121, 68, 42);
        next.ForeColor = Color.White;
        footer.Controls.AddRange(new Control[] { back, next, cancel });
        // The body is added first so the later-added header and footer claim their edges before
        // the fill panel takes the remaining space.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
        // Back is enabled only on pages 1 to 3, so step - 1 never drops below 0.
        back.Click += delegate { ShowStep(step - 1); };
        next.Click += delegate { Advance(); };
        cancel.Click += delegate { Close(); };
        FormClosing += delegate(object sender, FormClosingEventArgs args) { if (installing) args.Cancel = true; };
        AcceptButton = next;
        CancelButton = cancel;
        // In update mode installation starts only after the form is shown, so the progress page is
        // visible while it runs.
        ShowStep(updating ? 4 : 0);
        if (updating)
            Shown += delegate { RunInstall(); };
    }

    private int Pixels(int value)
    {
        // For example, at 144 DPI Pixels(648) gives 972.
        return (int)Math.Round(value * scale);
    }

    private void Place(Control control, int x, int y, int width, int height)
    {
        control.SetBounds(Pixels(x), Pixels(y), Pixels(width), Pixels(height));
    }

    private void ShowStep(int index)
    {
        step = index;
        // The children are copied to an array first, because removing controls while enumerating
        // the live collection would break the enumeration.
        foreach (Control child in body.Controls.Cast<Control>().ToArray()) {
            body.Controls.Remove(child);
            // Only the per-page labels, divider and link are disposed; the shared inputs are only
            // detached, so their values carry over and they can be placed again later.
            if (child != programPath && child != bookPath && child != startShortcut && child != desktopShortcut &&
                child != pinStart && child != pinTaskbar && child != launch && child != progress && child != progressText)
                child.Dispose();
        }
        // An install shows "step n of 6" from the zero-based index, e.g. index 3 shows 4; an
        // update shows only a working or done label.
        stepLabel.Text = updating ? (index == 5 ? "Готово" : "Обновление") : "Шаг " + (index + 1) + " из 6";
        back.Visible = !updating;
        // Back works only on pages 1 to 3 of an install, and Cancel only before installation
        // begins.
        back.Enabled = !updating && index > 0 && index < 4;
        cancel.Enabled = index < 4;
        next.Enabled = index != 4;
        // Next is disabled on the progress page and on page 3 becomes the button that starts the
        // install.
        next.Text = index == 5 ? "Готово" : (index == 3 ? "Установить" : "Далее");
        switch (index) {
            case 0:
                Heading("Добро пожаловать");
                Paragraph("Мастер установит «Библиотеку» для всех пользователей этого компьютера. Книги, полки и настройки будут общими.", 76, 65);
                Paragraph("При обновлении каталог, полки и сохранённые книги будут доступны после установки.", 156, 54);
                break;
            case 1:
                Heading("Папка программы");
                Paragraph("Программа будет установлена в общую папку.", 74, 28);
                ShowPath(programPath, "Папка программы");
                break;
            case 2:
                Heading("Папка для книг");
                Paragraph("Сюда будут записываться копии новых PDF. Исходные файлы останутся на месте.", 73, 52);
                ShowPath(bookPath, "Папка для PDF");
                Paragraph("Каталог, обложки и настройки будут храниться в подпапке Data.", 187, 57);
                break;
            case 3:
                Heading("Ярлыки и закрепление");
                AddChoice(startShortcut, 69);
                AddChoice(desktopShortcut, 105);
                var divider = new Panel { BackColor = Color.FromArgb(224, 206, 193) };
                Place(divider, 24, 145, 600, 1);
                body.Controls.Add(divider);
                AddChoice(pinStart, 158);
                AddChoice(pinTaskbar, 194);
                Paragraph("Закрепление подтверждается в Windows. Мастер покажет шаги после установки.", 240, 52);
                break;
            case 4:
                Heading(updating ? "Обновление программы" : "Установка");
                Place(progress, 24, 100, 600, 23);
                Place(progressText, 24, 140, 600, 54);
                body.Controls.AddRange(new Control[] { progress, progressText });
                break;
            case 5:
                ShowCompletion();
                break;
        }
    }

    private void Heading(string title)
    {
        var label = new Label { Text = title, Font = headingFont };
        Place(label, 24, 19, 600, 45);
        body.Controls.Add(label);
    }

    /// <summary>
    /// Top and height are in 96-DPI units and are scaled by Place.
    /// </summary>
    private void Paragraph(string text, int top, int height)
    {
        var label = new Label { Text = text };
        Place(label, 24, top, 600, height);
        body.Controls.Add(label);
    }

    private void ShowPath(TextBox field, string description)
    {
        Place(field, 24, 131, 600, 28);
        // The read-only path box has no visible caption attached, so the accessible name gives it
        // one for screen readers.
        field.AccessibleName = description;
        body.Controls.Add(field);
    }

    private void AddChoice(CheckBox choice, int top)
    {
        Place(choice, 24, top, 600, 28);
        body.Controls.Add(choice);
    }

    /// <summary>
    /// Texts stack down from 125: the Start-pin text and its link take 63 units and the taskbar
    /// text 58, so with both checked the warning lands at 246.
    /// </summary>
    private void ShowCompletion()
    {
        Heading(updating ? "Обновление завершено" : "Установка завершена");
        Place(progress, 24, 69, 600, 13);
        progress.Value = 100;
        body.Controls.Add(progress);
        AddChoice(launch, 88);
        int textTop = 125;
        if (pinStart.Checked) {
            Paragraph("«Пуск»: нажмите правой кнопкой по файлу Bookshelf.exe и выберите «Закрепить на начальном экране».", textTop, 39);
            var reveal = new LinkLabel { Text = "Показать Bookshelf.exe в Проводнике" };
            Place(reveal, 24, textTop + 37, 550, 22);
            reveal.LinkClicked += delegate {
                // The /select argument opens an Explorer window with the installed executable
                // highlighted; any launch error is shown rather than thrown.
                try { Process.Start("explorer.exe", "/select,\"" + completedApp + "\""); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            };
            body.Controls.Add(reveal);
            textTop += 63;
        }
        if (pinTaskbar.Checked) {
            Paragraph("Панель задач: запустите «Библиотеку», нажмите правой кнопкой по её значку и выберите «Закрепить на панели задач».", textTop, 54);
            textTop += 58;
        }
        // A shortcut warning takes precedence; the ready message appears only when there is no
        // warning and no pinning instructions were shown.
        if (!String.IsNullOrEmpty(shortcutWarning))
            Paragraph(shortcutWarning, textTop, 42);
        else if (!pinStart.Checked && !pinTaskbar.Checked)
            Paragraph("Программа готова к работе.", textTop, 40);
    }

    /// <summary>
    /// Moves the wizard forward: it finishes on page 5, ignores page 4, validates on pages 1 and 2,
    /// and starts the install after page 3.
    /// </summary>
    private void Advance()
    {
        if (step == 5) {
            // AppToLaunch is set before Close so the owner can read it after the dialog returns.
            if (launch.Checked) AppToLaunch = completedApp;
            Close();
            return;
        }
        if (step == 4) return;
        try {
            // Setup may return a normalized path, which replaces the typed text; if it throws, the
            // message is shown and the page stays.
            if (step == 1) programPath.Text = Setup.ValidateProgramDirectory(programPath.Text);
            if (step == 2) bookPath.Text = Setup.ValidateBookDirectory(bookPath.Text);
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (step < 3) {
            ShowStep(step + 1);
            return;
        }
        RunInstall();
    }

    /// <summary>
    /// async void is used because it runs from event handlers; all failures are caught inside,
    /// since nothing awaits it.
    /// </summary>
    private async void RunInstall()
    {
        // Control values are copied on the UI thread before the worker starts, so the worker never
        // touches controls.
        var options = new InstallOptions();
        options.ProgramDirectory = programPath.Text;
        options.BookDirectory = bookPath.Text;
        options.StartShortcut = startShortcut.Checked;
        options.DesktopShortcut = desktopShortcut.Checked;
        options.UpdateExisting = updating;
        ShowStep(4);
        installing = true;
        progress.Value = 0;
        progressText.Text = "Подготовка…";
        // Progress created on the UI thread posts each report back to that thread, so the callback
        // can update controls.
        var update = new Progress<InstallProgress>(delegate(InstallProgress value)
        {
            // Percent must lie within the bar's 0 to 100 range, or assigning it throws.
            progress.Value = value.Percent;
            progressText.Text = value.Message;
        });
        try {
            // The completion source turns the thread's result or exception into an awaitable task;
            // an exception is rethrown at the await below.
            var task = new TaskCompletionSource<InstallResult>();
            var thread = new System.Threading.Thread(delegate()
            {
                try { task.SetResult(Setup.Install(options, update)); }
                catch (Exception ex) { task.SetException(ex); }
            });
            // A dedicated single-threaded-apartment thread is used instead of the thread pool;
            // marking it background keeps it from holding the process open.
            thread.IsBackground = true;
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            // The continuation resumes on the UI thread, so the following lines can safely update
            // the form.
            var result = await task.Task;
            completedApp = result.ApplicationPath;
            shortcutWarning = result.Warning;
            ShowStep(5);
        } catch (Exception ex) {
            Console.Error.WriteLine(ex);
            string verb = updating ? "обновление" : "установку";
            MessageBox.Show(this, "Не удалось завершить " + verb + ".\r\n\r\n" + ex.Message, Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (updating) {
                UpdateFailed = true;
                // installing is cleared before Close, otherwise the FormClosing handler would
                // cancel the close.
                installing = false;
                Close();
            } else {
                // A failed fresh install returns to the shortcut page so the user can retry.
                ShowStep(3);
            }
        } finally {
            // Clears the flag after success too, so closing the form is allowed again.
            installing = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) {
            // The shared inputs may be detached from the body when the form goes away, so base
            // disposal would not reach them; they are disposed here explicitly.
            foreach (Control control in new Control[] { programPath, bookPath, startShortcut, desktopShortcut, pinStart, pinTaskbar, launch, progress, progressText })
                control.Dispose();
        }
        base.Dispose(disposing);
        if (disposing) {
            // The fonts are disposed only after base disposal, since the controls use them until
            // then.
            if (headingFont != null) headingFont.Dispose();
            if (wizardFont != null) wizardFont.Dispose();
        }
    }
}
