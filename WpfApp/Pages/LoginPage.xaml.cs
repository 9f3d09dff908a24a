/*
 * Runs the login page. On load it clears or creates the shared app-data folder, then either signs
 * in silently from locally stored encrypted credentials or waits for a username and password. Each
 * attempt runs on one of two BackgroundWorkers: the online one calls a BrisaNor API, and the
 * offline one builds a LocalApi from the stored data. Their completion handlers either set up the
 * parent window's LocalVideoProvider and switch to the videos view, or report the failure. The
 * isAuthenticated flag records whether stored credentials were found. The
 * haveToEncryptWithNewToken flag carries a rejected silent login over to the next successful
 * online login, which then re-encrypts that user's downloaded videos under the new token.
 */
using BrisaNor;
using TorraRel;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static TorraRel.Helpers;

namespace WpfApp
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginPage : Page
    {
        /// <summary>
        /// parent supplies the shared state this page reads and writes, such as IsOfflineMode, Api,
        /// GeneralDataEncryptor and LocalVideoProvider. isAvailable set to false forces offline
        /// mode once the page has loaded. All handlers are wired here so the workers and inputs are
        /// ready before Loaded runs.
        /// </summary>
        public LoginPage(MainWindow parent, bool isAvailable)
        {
            InitializeComponent();

            this.parent = parent;
            _isAvailable = isAvailable;
            authWorker.DoWork += Authorize_DoWork;
            authWorker.RunWorkerCompleted += Authorize_Completed;

            offlineAuthWorker.DoWork += OfflineAuthWorker_DoWork;
            offlineAuthWorker.RunWorkerCompleted += OfflineAuthWorker_RunWorkerCompleted;

            TxtBoxPassword.PasswordChanged += TxtBoxPassword_PasswordChanged;
            TxtBoxUsername.TextChanged += TxtBoxUsername_TextChanged;
            Loaded += LoginPage_Loaded;
        }

        private void LoginPage_Loaded(object sender, RoutedEventArgs e)
        {
            InitLoginView();
            UpdateLoginBtnState();

            // Without availability, offline mode is forced and the switch is locked in the checked
            // position, so the user cannot choose online login.
            if (!_isAvailable)
            {
                parent.IsOfflineMode = true;
                ConnectionModeTS.IsChecked = true;
                ConnectionModeTS.IsEnabled = false;
            }

            if (Directory.Exists(commonAppData))
            {
                // If an existing folder lacks the marker file, every stored credential, the course
                // list and all lesson .info and downloaded .v files are deleted, then the marker
                // is written, so older local data is discarded once. A folder that did not exist
                // is created with the marker already in place.
                if (!File.Exists(commonAppData + $"\\1-4-1-27."))
                {
                    File.Delete(commonAppData + @"\data1.");
                    File.Delete(commonAppData + @"\data2.");
                    File.Delete(commonAppData + @"\data3.");
                    File.Delete(commonAppData + @"\courses.");
                    File.Delete(commonAppData + @"\migrate.");
                    File.Delete(commonAppData + @"\cleaned.");
                    foreach (var item in Directory.GetFiles(commonAppData ?? "", "*.info"))
                    {
                        File.Delete(item);
                    }
                    foreach (var item in Directory.GetFiles(commonAppData ?? "", "*.v"))
                    {
                        File.Delete(item);
                    }
                    // The marker holds the current time as text, but only its existence is ever
                    // checked.
                    File.WriteAllText(commonAppData + $"\\1-4-1-27.", DateTime.Now.ToString());
                }
            }
            else
            {
                Directory.CreateDirectory(commonAppData);
                File.WriteAllText(commonAppData + $"\\1-4-1-27.", DateTime.Now.ToString());
            }

            // Runs after the cleanup above, so if the stored files were just removed the manual
            // login form stays in place.
            AutoAuthentication();
        }

        /// <summary>
        /// Puts the form back into manual-entry state with the loading control hidden at the bottom
        /// of row 2. It is also called through parent.LoginPage when stored credentials are
        /// rejected.
        /// </summary>
        public void InitLoginView()
        {
            TxtBoxUsername.Visibility = Visibility.Visible;
            TxtBoxPassword.Visibility = Visibility.Visible;
            LoginBtn.Visibility = Visibility.Visible;
            ConnectionModeTS.Visibility = Visibility.Visible;

            registerBtn.Visibility = Visibility.Visible;

            LoadingControl.SetValue(Grid.RowProperty, 2);
            LoadingControl.VerticalAlignment = VerticalAlignment.Bottom;
            LoadingControl.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Silent login needs both data2 (encrypted UserAuthData) and data3 (encrypted site info).
        /// If either is missing, isAuthenticated stays false, the user must log in by hand, and the
        /// offline worker will refuse to sign in.
        /// </summary>
        private void AutoAuthentication()
        {
            if (!File.Exists(commonAppData + @"\data2.") || !File.Exists(commonAppData + @"\data3."))
            {
                isAuthenticated = false;
                return;
            }
            isAuthenticated = true;
            
            // Hides the whole form and centres the loading control in row 1 while the stored
            // credentials are replayed.
            ConnectionModeTS.IsEnabled = false;
            TxtBoxUsername.Visibility = Visibility.Hidden;
            TxtBoxPassword.Visibility = Visibility.Hidden;
            LoginBtn.Visibility = Visibility.Hidden;
            ConnectionModeTS.Visibility = Visibility.Hidden;
            registerBtn.Visibility = Visibility.Hidden;

            LoadingControl.SetValue(Grid.RowProperty, 1);
            LoadingControl.VerticalAlignment = VerticalAlignment.Center;
            LoadingControl.Visibility = Visibility.Visible;

            LoginBtn.IsEnabled = false;

            // data1 holds the token, RSA-encrypted with OAEP padding under a key in a named CSP
            // key container. The decrypted token becomes the key of GeneralDataEncryptor, which
            // then decrypts the stored UserAuthData.
            var rsa = new RSACryptoServiceProvider(new CspParameters
            {
                KeyContainerName = "lorveRixKeyContainer"
            });

            var key = ByteArrayToObject<string>(rsa.Decrypt(File.ReadAllBytes(commonAppData + @"\data1."), true));
            parent.GeneralDataEncryptor = new DataEncryptor(key);
            var userAuthData = ByteArrayToObject<UserAuthData>(parent.GeneralDataEncryptor.Decrypt(File.ReadAllBytes(commonAppData + @"\data2.")));
            // The stored credentials go to the same worker pair used for manual login, so both
            // completion handlers treat silent and manual logins alike.
            if (parent.IsOfflineMode)
            {
                offlineAuthWorker.RunWorkerAsync(userAuthData);
            }
            else
            {
                authWorker.RunWorkerAsync(userAuthData);
            }
        }

        /// <summary>
        /// Placeholder handling: the grey placeholder text is cleared on focus, and on blur an
        /// empty box gets it back.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)e.Source;
            if (textBox.Text == "اسم مستخدم")
            {
                textBox.Foreground = new SolidColorBrush(Colors.Black);
                textBox.Text = "";
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)e.Source;
            if (textBox.Text == "")
            {
                textBox.Foreground = new SolidColorBrush(Colors.Gray);
                textBox.Text = "اسم مستخدم";

            }
        }

        /// <summary>
        /// The mode toggle stays locked until a request finishes; both completion handlers
        /// re-enable it.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFieldsFilled())
            {
                MessageBox.Show($"يجب ملء جميع الحقول");
                return;
            }

            ConnectionModeTS.IsEnabled = false;
            Authorize();
        }

        /// <summary>
        /// Set by Authorize_Completed when stored credentials are rejected. Consumed and cleared by
        /// the next successful online login that rewrites the local files.
        /// </summary>
        private bool haveToEncryptWithNewToken = false;
        private BackgroundWorker authWorker = new BackgroundWorker();
        private BackgroundWorker offlineAuthWorker = new BackgroundWorker();
        private MainWindow parent;
        private bool _isAvailable;
        /// <summary>
        /// True only when AutoAuthentication found data2 and data3. It decides whether a successful
        /// online login rewrites the local files and whether offline login can succeed.
        /// </summary>
        private bool isAuthenticated;

        private string commonAppData
        {
            get { return Helpers.CommonAppData; }
        }

        /// <summary>
        /// Token and UserId are left unset here; the online worker fills them in on success.
        /// </summary>
        private void Authorize()
        {
            LoadingControl.Visibility = Visibility.Visible;
            LoginBtn.IsEnabled = false;
            var authData = new UserAuthData()
            {
                Username = TxtBoxUsername.Text,
                Password = TxtBoxPassword.Password
            };

            if (parent.IsOfflineMode)
            {
                offlineAuthWorker.RunWorkerAsync(authData);
            }
            else
            {
                authWorker.RunWorkerAsync(authData);
            }
        }

        /// <summary>
        /// Runs on a worker thread. A fresh BrisaNor API and ErrorHandler are installed on the
        /// parent, and GetToken decides the LoginState. Exceptions are stored in e.Result rather
        /// than left in e.Error, so the completion handler can rethrow them on the UI thread.
        /// </summary>
        private void Authorize_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                parent.Api = new BrisaNor.BrisaNor();
                parent.ErrorHandler = new ErrorHandler(parent.Api);
                var authData = (UserAuthData)e.Argument;

                var result = parent.Api.GetToken(authData.Username, authData.Password);

                e.Result = new AuthorizeResult()
                {
                    LoginState = result,
                    UserAuthData = authData
                };
                // On success the token and user id are copied into authData. e.Result refers to
                // the same object, so the completion handler sees these values as well.
                if (result == LoginState.OK)
                {
                    parent.BrisaNor = (BrisaNor.BrisaNor)parent.Api;
                    var siteInfo = parent.Api.GetUserId();
                    authData.Token = parent.Api.Token;
                    authData.UserId = siteInfo.userid;

                    // Local files are written only when no stored credentials were used, so a
                    // silent login leaves them untouched. The new token is RSA-encrypted for data1
                    // and also becomes the key that encrypts authData (data2) and the site info
                    // (data3).
                    if (!isAuthenticated)
                    {
                        var cspParams = new CspParameters();
                        cspParams.KeyContainerName = "lorveRixKeyContainer";
                        var rsa = new RSACryptoServiceProvider(cspParams);

                        var rsaEncryptedToken = rsa.Encrypt(ObjectToByteArray(authData.Token), true);
                        parent.GeneralDataEncryptor = new DataEncryptor(authData.Token);
                        var byteArrayAuthData = ObjectToByteArray(authData);

                        var encryptedByteArrayAuthData = parent.GeneralDataEncryptor.Encrypt(byteArrayAuthData);
                        var encryptedByteArraySiteInfo = parent.GeneralDataEncryptor.Encrypt(ObjectToByteArray(siteInfo));
                        if (haveToEncryptWithNewToken)
                        {
                            // The re-encryption runs on the UI thread and must finish before data1
                            // is overwritten below, because the old token key is read from data1
                            // here.
                            Dispatcher.Invoke(() =>
                            {
                                    MessageBox.Show("سوف يتم إعداد التطبيق بعد تغيير كلمة المرور");

                                var keyDecryptor = new DataEncryptor(ByteArrayToObject<string>(rsa.Decrypt(File.ReadAllBytes(commonAppData + @"\data1."), true)));
                                foreach (var videoPath in Directory.GetFiles(commonAppData, "*.v"))
                                {
                                    var courseLessonId = Path.GetFileNameWithoutExtension(videoPath);
                                    // Each video's .info file names its owner. Only videos owned
                                    // by this user are decrypted with the old key and encrypted
                                    // with the new one; other users' videos are left unchanged.
                                    var lessonUserId = ByteArrayToObject<LessonInfo>(File.ReadAllBytes(commonAppData + "\\" + courseLessonId + ".info")).UserId;

                                    if (lessonUserId == authData.UserId)
                                    {
                                        var oldData = File.ReadAllBytes(videoPath);

                                        var decryptedData = keyDecryptor.Decrypt(oldData);
                                        oldData = parent.GeneralDataEncryptor.Encrypt(decryptedData);

                                        File.WriteAllBytes(videoPath, oldData);
                                    }
                                }
                                    
								// Cleared so that a later login does not repeat the conversion.
								haveToEncryptWithNewToken = false;
                            });
                        }

                        File.WriteAllBytes(commonAppData + @"\data1.", rsaEncryptedToken);
                        File.WriteAllBytes(commonAppData + @"\data2.", encryptedByteArrayAuthData);
                        File.WriteAllBytes(commonAppData + @"\data3.", encryptedByteArraySiteInfo);
                    }
                }
            }
            catch (Exception excp)
            {
                e.Result = excp;
            }
        }

        /// <summary>
        /// Restores the form controls first, then branches on the result. On success it builds
        /// LocalVideoProvider from the API's token and user id, empties the plain-video folder,
        /// loads the local video list and switches to the videos view.
        /// </summary>
        private void Authorize_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            LoginBtn.IsEnabled = true;
            LoadingControl.Visibility = Visibility.Hidden;
            ConnectionModeTS.IsEnabled = true;

            if (e.Result is AuthorizeResult authResult)
            {
                if (authResult.LoginState == LoginState.OK)
                {
                    parent.LocalVideoProvider = new TorraRel.VideoDownloader.LocalVideoProvider(parent.Api.Token, parent.Api.UserId, commonAppData);
                    PreparingPlainVideoPath();

                    parent.LocalVideoProvider.LoadLocalVideosList();

                    parent.GoToVideosForm();
                    return;
                }

                // A rejected password while stored credentials were in use means the password has
                // changed. In that case data2, data3 and the course list are deleted, the form is
                // shown again, and the next successful login re-encrypts this user's videos. data1
                // is kept so the old key can still be read for that step. Any other failure shows
                // a device-limit or wrong-password message, and other states show nothing.
                if (!isAuthenticated || authResult.LoginState != LoginState.InvalidLoginPassword)
                {
                    if (authResult.LoginState == LoginState.InvalidDevice)
                    {
                        MessageBox.Show($"لا يسمح لك بالدخول إلى حسابك من أكثر من جهازين");
                        return;
                    }
                    if (authResult.LoginState == LoginState.InvalidLoginPassword)
                    {
                        MessageBox.Show($"خطأ في اسم المستخدم أو كلمة المرور، يرجى إعادة المحاولة");
                        return;
                    }
                }
                else
                {
                    haveToEncryptWithNewToken = true;

                    File.Delete(commonAppData + @"\data2.");
                    File.Delete(commonAppData + @"\data3.");
                    File.Delete(commonAppData + @"\courses.");

                    isAuthenticated = false;

                    LoadingControl.Visibility = Visibility.Visible;
                    parent.ButtonGoBack.Visibility = Visibility.Hidden;
                    parent.LoginPage.InitLoginView();


                    MessageBox.Show($"تم تغير كلمة المرور , أعد عملية التعريف");
                }
            }
            else
            {
                // Any result that is not an AuthorizeResult is an exception caught in DoWork; it
                // is rethrown here on the UI thread.
                throw e.Result as Exception ;
            }
        }

        /// <summary>
        /// Makes sure the provider's PlainVideoPath exists and is empty before the local list
        /// loads. Only files directly inside it are deleted; subfolders are left.
        /// </summary>
        private void PreparingPlainVideoPath()
        {
            if (!Directory.Exists(parent.LocalVideoProvider.PlainVideoPath))
            {
                Directory.CreateDirectory(parent.LocalVideoProvider.PlainVideoPath);
            }
            else
            {
                foreach (var item in Directory.GetFiles(parent.LocalVideoProvider.PlainVideoPath))
                {
                    File.Delete(item);
                }
            }
        }

        /// <summary>
        /// Makes no remote check. Login succeeds only when AutoAuthentication found stored
        /// credentials, and then a LocalApi is built from GeneralDataEncryptor and the stored
        /// token. GetUserId is called on this worker thread, and its return value is discarded.
        /// </summary>
        private void OfflineAuthWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var userAuthData = (UserAuthData)e.Argument;

                if (!isAuthenticated)
                {
                    e.Result = new AuthorizeResult()
                    {
                        LoginState = LoginState.NoLocalAuthenticationFiles
                    };
                }
                else
                {
                    e.Result = new AuthorizeResult()
                    {
                        LoginState = LoginState.OK,
                        UserAuthData = userAuthData
                    };
                    parent.Api = new LocalApi(parent.GeneralDataEncryptor, userAuthData.Token);
                    parent.ErrorHandler = new ErrorHandler(parent.Api);
                    parent.Api.GetUserId();
                }

            }
            catch (Exception excp)
            {
                e.Result = excp;
            }
        }

        /// <summary>
        /// Mirrors Authorize_Completed, except that LocalVideoProvider takes its user id from the
        /// stored UserAuthData rather than from the API.
        /// </summary>
        private void OfflineAuthWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            LoginBtn.IsEnabled = true;
            LoadingControl.Visibility = Visibility.Hidden;
            ConnectionModeTS.IsEnabled = true;
            if (e.Result is AuthorizeResult authResult)
            {
                if (authResult.LoginState == LoginState.OK)
                {
                    parent.LocalVideoProvider = new TorraRel.VideoDownloader.LocalVideoProvider(parent.Api.Token, authResult.UserAuthData.UserId, commonAppData);
                    PreparingPlainVideoPath();

                    parent.LocalVideoProvider.LoadLocalVideosList();

                    parent.GoToVideosForm();
                    return;
                }
                if (authResult.LoginState == LoginState.InvalidLoginPassword)
                {
                    MessageBox.Show($"خطأ في اسم المستخدم أو كلمة المرور، يرجى إعادة المحاولة أو عليك أن تُفعل الوضع الغير متصل ،  باتصالك منصة المثال عن طريق التطبيق");
                    return;
                }
                if (authResult.LoginState == LoginState.NoLocalAuthenticationFiles)
                {
                    MessageBox.Show($"عليك أن تُفعل الوضع الغير متصل ،  باتصالك منصة المثال عن طريق التطبيق");
                    return;
                }
            }
            else
            {
                throw e.Result as Exception;
            }
        }

        /// <summary>
        /// Carries a worker's LoginState back to its completion handler, together with the
        /// credentials that were used.
        /// </summary>
        private class AuthorizeResult
        {
            public LoginState LoginState { get; set; }
            public UserAuthData UserAuthData { get; set; }
        }

        /// <summary>
        /// Both fields must be non-empty; text made only of spaces counts as filled.
        /// </summary>
        private bool IsFieldsFilled() => !(string.IsNullOrEmpty(TxtBoxUsername.Text) || string.IsNullOrEmpty(TxtBoxPassword.Password));

        /// <summary>
        /// Opens the sign-up page through the shell's default handler.
        /// </summary>
        private void SignupButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.learning-portal.example/login/signup.php");
        }

        private void TxtBoxUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLoginBtnState();
        }

        private void TxtBoxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdateLoginBtnState();
        }

        /// <summary>
        /// The login button is both enabled and made the default Enter button only while both
        /// fields contain text.
        /// </summary>
        private void UpdateLoginBtnState()
        {
            LoginBtn.IsEnabled = LoginBtn.IsDefault = !(string.IsNullOrEmpty(TxtBoxUsername.Text) || string.IsNullOrEmpty(TxtBoxPassword.Password));
        }

        /// <summary>
        /// Stores the online or offline choice on the parent, where Authorize and
        /// AutoAuthentication read it to pick a worker.
        /// </summary>
        private void ToggleSwitch_IsCheckedChanged(object sender, System.EventArgs e)
        {
            parent.IsOfflineMode = ConnectionModeTS.IsChecked.Value;
        }
    }
}
