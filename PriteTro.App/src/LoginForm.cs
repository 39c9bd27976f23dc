/*
 * Shows a sign-in dialog that sends the account and password to CloudApi.Login, together with this
 * machine's device name. On success it sets DialogResult to OK, which closes the form when it is
 * shown modally. On failure it stays open and puts a message under the password field: API status
 * codes and network errors each get their own text. The link below the button opens the server's
 * registration page in the default browser.
 */
using System.Diagnostics;
using DrawFont = System.Drawing.Font;

namespace PriteTro.App;

/// <summary>Окно входа в аккаунт IXVERIO Cloud.</summary>
sealed class LoginForm : Form
{
    readonly TextBox account;
    readonly TextBox password;
    readonly Label message;
    readonly Button enter;
    readonly CloudApi api;

    public LoginForm(CloudApi api)
    {
        this.api = api;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Text = "Вход в IXVERIO Cloud";
        Font = new DrawFont("Segoe UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The dialog is fixed in size, and with GrowAndShrink the form's size follows the stacked
        // controls inside the padding.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.White;
        Padding = new Padding(28, 20, 28, 20);
        Icon = TrayApp.AppIcon;

        // Every row is 320 pixels wide, so a left margin of 132 centres the 56-pixel logo: (320 −
        // 56) / 2 = 132.
        var logo = new PictureBox
        {
            Image = TrayApp.AppIcon.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Width = 56, Height = 56,
            Margin = new Padding(132, 0, 3, 6)
        };

        var heading = new Label
        {
            Text = "Вход в IXVERIO Cloud",
            AutoSize = false, Width = 320, Height = 34,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new DrawFont("Segoe UI", 15f, FontStyle.Bold)
        };
        var lead = new Label
        {
            Text = "После входа на компьютере появится диск IXVERIO Cloud с вашими файлами.",
            AutoSize = true, MaximumSize = new Size(320, 0), MinimumSize = new Size(320, 0),
            TextAlign = ContentAlignment.TopCenter,
            ForeColor = Color.DimGray
        };

        account = new TextBox { Name = "account", Width = 320, Font = new DrawFont("Segoe UI", 11), PlaceholderText = "+994500000000" };
        password = new TextBox { Name = "password", Width = 320, Font = new DrawFont("Segoe UI", 11), UseSystemPasswordChar = true };
        message = new Label { Width = 320, Height = 44, ForeColor = Color.Firebrick };

        enter = new Button
        {
            Text = "Войти", Width = 320, Height = 38,
            Font = new DrawFont("Segoe UI", 10.5f, FontStyle.Bold),
            BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        enter.FlatAppearance.BorderSize = 0;

        var register = new LinkLabel
        {
            Text = "Нет аккаунта? Регистрация на сайте",
            AutoSize = false, Width = 320, Height = 30,
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(3, 10, 3, 3)
        };
        register.LinkClicked += delegate
        {
            // UseShellExecute is needed for .NET to open a URL in the default browser instead of
            // trying to run it as a file.
            Process.Start(new ProcessStartInfo(new Uri(api.Server, "app/").ToString()) { UseShellExecute = true });
        };

        var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        stack.Controls.Add(logo);
        stack.Controls.Add(heading);
        stack.Controls.Add(lead);
        stack.Controls.Add(new Label { Text = "Номер телефона с кодом страны или email", AutoSize = true, Margin = new Padding(3, 10, 3, 3) });
        stack.Controls.Add(account);
        stack.Controls.Add(new Label { Text = "Пароль", AutoSize = true, Margin = new Padding(3, 10, 3, 3) });
        stack.Controls.Add(password);
        stack.Controls.Add(message);
        stack.Controls.Add(enter);
        stack.Controls.Add(register);
        Controls.Add(stack);

        // Pressing Enter in either text box clicks "Войти" and starts SignIn.
        AcceptButton = enter;
        enter.Click += async delegate { await SignIn(); };
    }

    async Task SignIn()
    {
        // The button stays disabled while the request is in flight, so a second click or Enter
        // cannot send a second login. The finally block turns it back on.
        enter.Enabled = false;
        message.Text = "";
        try
        {
            // The default token means the request cannot be cancelled from this form. A timeout
            // surfaces as TaskCanceledException and is handled below.
            await api.Login(account.Text, password.Text, TrayApp.DeviceName, default);
            // The password is cleared only on success. After a failed attempt it stays filled in,
            // so the user can retry.
            password.Clear();
            DialogResult = DialogResult.OK;
        }
        catch (ApiException e)
        {
            // Only 401 and 429 get specific texts. Every other status the API reports is shown as
            // a temporary server problem.
            message.Text = e.Status switch
            {
                401 => "Неверный номер, email или пароль.",
                429 => "Слишком много попыток. Подождите минуту.",
                _ => "Сервер сейчас не может выполнить вход. Попробуйте позже."
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports timeouts as TaskCanceledException, so a timeout also counts as no
            // connection. Any other exception is not caught here.
            message.Text = "Нет связи с сервером.";
        }
        finally
        {
            enter.Enabled = true;
        }
    }
}
