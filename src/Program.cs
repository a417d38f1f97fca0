/*
 * Starts the Windows Forms application with the main view and logs its start and end through NLog.
 * Exceptions raised on the UI thread or elsewhere in the app domain go to one handler, which logs
 * them as fatal, shows an error box and exits. Exceptions that escape the message loop are caught
 * in Main instead: ApplicationException is logged as an error and anything else as fatal, each
 * followed by an error box.
 */
using NLog;
using System;
using System.Windows.Forms;

namespace PixelDL
{
    static class Program
    {
        /// <summary>
        /// One logger named after this class serves both Main and the handler.
        /// </summary>
        static NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        [STAThread]
        static void Main(string[] arguments)
        {
            try
            {
                Logger.Info($"アプリケーションを起動します");
                // Both handlers are attached before Run so that exceptions from the main view
                // reach ApplicationExitForExceptionHandling.
                AppDomain.CurrentDomain.UnhandledException += (s, args) => ApplicationExitForExceptionHandling((Exception)args.ExceptionObject);
                System.Windows.Forms.Application.ThreadException += (s, args) => ApplicationExitForExceptionHandling(args.Exception);
                System.Windows.Forms.Application.EnableVisualStyles();
                // This must run before the first window is created, so it comes before Run.
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                System.Windows.Forms.Application.Run(new Views.MainView());
                Logger.Info($"アプリケーションが終了されました");
            }
            //ApplicationExceptionの場合はログ出力後エラーダイアログ表示
            catch (ApplicationException ae)
            {
                Logger.Error(ae);
                MessageBox.Show(
                    $"エラーが発生しました。\r\nMessage:{ae.Message}",
                    "PixelDL",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.ServiceNotification);
            }
            //その他予期しないエラーの場合はログ出力後エラーダイアログ表示
            catch (Exception e)
            {
                Logger.Fatal(e);
                MessageBox.Show(
                    $"不明なエラーが発生しました。\r\nMessage:{e.Message}",
                    "PixelDL",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.ServiceNotification);
            }
        }

        static void ApplicationExitForExceptionHandling(Exception ex)
        {
            Logger.Fatal(ex);
            MessageBox.Show(
                $"不明なエラーが発生しました。\r\nMessage:{ex.Message}",
                "PixelDL",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.ServiceNotification);
            // Ends the message loop, so Run in Main can return and the exit is logged.
            Application.Exit();
        }
    }
}
