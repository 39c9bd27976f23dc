/*
 * Builds a fixed, always-on-top dialog asking whether to accept an incoming batch of files,
 * showing the sender's name, the file count with its Russian plural form, and the total size. The
 * two buttons pass true or false to the caller's callback and then close the window. A local flag
 * shared by the button handlers and the FormClosed handler tells a button answer apart from any
 * other way of closing, so only that other case gets logged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using static PriteTro.Transfer.Receiver;

namespace PriteTro.App
{
    /// <summary>
    /// Вопрос перед приёмом файлов с телефона, который на этом компьютере ещё не встречался.
    /// Отвечают кнопками «Принять» или «Отклонить»; закрытие окна без ответа только пишется в журнал.
    /// </summary>
    internal sealed class AskForm : Form
    {
        /// <summary>
        /// The answer callback is called only from a button click; closing the window any other way
        /// never calls it.
        /// </summary>
        public AskForm(Batch b, Action<bool> answer)
        {
            // Layout values such as the 420-pixel label width are in 96-DPI units and scale with
            // the screen DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = "Передача по Wi-Fi";
            Icon = TransferForm.Symbol;
            Font = new Font("Segoe UI", 10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            // Поверх всех окон, чтобы вопрос не потерялся за другими
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(16);
            BackColor = Color.White;

            var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            head.Controls.Add(new PictureBox { Image = TransferForm.Picture(64), SizeMode = PictureBoxSizeMode.Zoom, Width = 36, Height = 36 });
            head.Controls.Add(new Label { Text = "Принять файлы?", AutoSize = true, Font = new Font("Segoe UI", 13, FontStyle.Bold), Margin = new Padding(8, 5, 3, 3) });
            col.Controls.Add(head);

            // Picks the Russian plural form from the last one and two digits: 1 and 21 give
            // "файл", 3 and 22 give "файла", while 5, 11, 12 and 14 give "файлов".
            int n = b.Files.Count;
            string word = n % 10 == 1 && n % 100 != 11 ? "файл" :
                n % 10 is >= 2 and <= 4 && !(n % 100 is >= 12 and <= 14) ? "файла" : "файлов";
            // A maximum height of zero leaves the height unlimited, so the text wraps at 420
            // pixels and grows downward.
            col.Controls.Add(new Label
            {
                Text = $"«{b.From.Name}» отправляет {n} {word} ({StatusText.Size(b.Bytes)}).",
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Margin = new Padding(3, 8, 3, 3),
            });
            col.Controls.Add(new Label
            {
                Text = "Этот телефон в вашем аккаунте IXVERIO, но на этом компьютере он впервые. " +
                       "Если принять, следующие файлы с него придут без вопроса.",
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = Color.DimGray,
            });

            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
            var yes = new Button { Text = "Принять", AutoSize = true, BackColor = Color.FromArgb(22, 163, 74), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Padding = new Padding(8, 2, 8, 2) };
            yes.FlatAppearance.BorderSize = 0;
            var no = new Button { Text = "Отклонить", AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
            bool answered = false;
            // The flag is set before Close so the FormClosed handler already sees the answer as
            // given.
            yes.Click += (_, _) => { answered = true; answer(true); Close(); };
            no.Click += (_, _) => { answered = true; answer(false); Close(); };
            FormClosed += (_, _) =>
            {
                if (!answered) Log.Info("Передача по Wi-Fi: вопрос закрыт без ответа");
            };
            buttons.Controls.AddRange(new Control[] { yes, no });
            col.Controls.Add(buttons);
            Controls.Add(col);
            // Без кнопки по умолчанию: случайный Enter ничего не принимает
            AcceptButton = null;
        }
    }
}
