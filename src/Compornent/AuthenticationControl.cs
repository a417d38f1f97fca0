/*
 * Lays out labelled ID and password text boxes at fixed pixel positions and exposes their contents
 * as a single AuthenticationInfo value that can be read or loaded.
 */
using System.Windows.Forms;
using PixelDL.Entity;

namespace PixelDL.Compornent
{
    /// <summary>
    /// IDとパスワードの認証情報入力コントロール
    /// </summary>
    public class AuthenticationControl : UserControl
    {
        private readonly TextBox _txtId = new TextBox { Left = 70, Top = 0, Width = 150 };
        /// <summary>
        /// UseSystemPasswordChar masks the typed password with the system's password character.
        /// </summary>
        private readonly TextBox _txtPassword = new TextBox { Left = 70, Top = 26, Width = 150, UseSystemPasswordChar = true };

        public AuthenticationControl()
        {
            this.Controls.Add(new Label { Text = "ID", Left = 0, Top = 3, Width = 70 });
            this.Controls.Add(this._txtId);
            this.Controls.Add(new Label { Text = "パスワード", Left = 0, Top = 29, Width = 70 });
            this.Controls.Add(this._txtPassword);
            this.Size = new System.Drawing.Size(225, 50);
        }

        /// <summary>
        /// 入力されている認証情報を取得、設定する
        /// </summary>
        public AuthenticationInfo AuthenticationInfo
        {
            // Each read builds a new AuthenticationInfo from the current text, so changing the
            // returned object does not update the boxes.
            get { return new AuthenticationInfo { Id = this._txtId.Text, Password = this._txtPassword.Text }; }
            set
            {
                // A null value clears both boxes through the null-conditional access.
                this._txtId.Text = value?.Id;
                this._txtPassword.Text = value?.Password;
            }
        }
    }
}
