/*
 * Runs a single update from three command-line arguments. The first argument is kept as the
 * error-report address. The second builds the RalmeLio updater. The window's Shown handler checks
 * the update server, fetches the update info and updates the folder named by the third argument.
 * Progressed events refresh the progress bar and label from the updater's Maximum, NowValue and
 * NowFnm.
 */
using System;
using System.Windows.Forms;

namespace RalmeLio
{
    public static class Program
    {
        // 에러 보고를 받는 서버 주소
        public static string ServerUrl;

        // 프로그램 시작 함수: <서버 주소> <업데이트 정보 주소> <업데이트할 폴더>
        [STAThread]
        public static void Main(string[] args)
        {
            // With fewer than three arguments the usage text is shown and no window opens.
            if (args.Length < 3)
            {
                MessageBox.Show("사용법: RalmeLio.exe <서버 주소> <업데이트 정보 주소> <업데이트할 폴더>");
                return;
            }
            ServerUrl = args[0];
            RalmeLio ralmeLio = new RalmeLio(args[1]);
            Form form = new Form { Text = "RalmeLio", Width = 500, Height = 300 };
            Label label = new Label { Dock = DockStyle.Fill };
            ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Bottom };
            form.Controls.Add(label);
            form.Controls.Add(progressBar);
            // The handler reads state from the updater, not from the event arguments; Maximum is
            // set before Value because ProgressBar throws when Value is above Maximum.
            ralmeLio.Progressed += (sender, e) =>
            {
                progressBar.Maximum = ralmeLio.Maximum;
                progressBar.Value = ralmeLio.NowValue;
                label.Text = ralmeLio.NowFnm;
            };
            // The work starts only after the form is visible; with the Windows Forms
            // synchronization context, each await resumes on the UI thread, so the label can be
            // set directly.
            form.Shown += async (sender, e) =>
            {
                if (!await ralmeLio.IsUpdateServerAvailable())
                {
                    label.Text = "업데이트 서버에 연결할 수 없습니다.";
                    return;
                }
                // GetUpdateInfo is awaited first and its string is passed on unchanged, so an
                // unreachable server gives an empty string, and UpdateFiles turns that into a
                // failure result.
                UpdateResult result = await ralmeLio.UpdateFiles(args[2], await ralmeLio.GetUpdateInfo());
                label.Text = result.Message;
            };
            Application.Run(form);
        }
    }
}
