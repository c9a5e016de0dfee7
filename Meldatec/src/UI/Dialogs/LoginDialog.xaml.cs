/*
 * A sign-in window that lets the user pick a saved account or type an email address and password,
 * then runs the login on a separate thread. SignInButton_Clicked and Item_Clicked build a
 * LoginArgs and pass it to BeginLogin, which uses _isLoggingIn to allow one attempt at a time and
 * disables the window. LoginInBackground either reloads a saved session or does a full login. It
 * then goes back through the Dispatcher to close the window on success, or to show an error with
 * optional Retry or Contact Support choices. The outcome is left in _modelAction and _cache for
 * the ModelAction and Cache properties.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Meldatec.UI.Utilities;
using Meldatec.Utilities;
using Meldatec.Credentials;

#endregion

namespace Meldatec.UI.Dialogs
{
  /// <summary>
  /// Interaction logic for LoginDialog.xaml
  /// </summary>
  public partial class LoginDialog : Window, IModelWindow
  {
    /// <summary>
    /// Bundle handed from the UI thread to LoginInBackground and reused unchanged on Retry. A null
    /// Password selects the saved-session path, and a null FailureControl means no control gets
    /// focus after a failure.
    /// </summary>
    private class LoginArgs
    {
      public readonly Control FailureControl;
      public readonly string Password;

      public readonly UserCredentials Credentials;

      public readonly long? TargetUID;
      public readonly bool RememberMe;

      public LoginArgs( Control failureControl, UserCredentials credentials, string password, long? targetUid, bool rememberMe )
      {
        FailureControl = failureControl;

        Credentials = credentials;

        Password = password;
        TargetUID = targetUid;
        RememberMe = rememberMe;
      }
    }

    private delegate void DummyDelegate();

    /// <summary>
    /// Checked in ValidatePassword: a 2-character password is rejected, and a 3-character one
    /// passes.
    /// </summary>
    public const int MinimumPasswordLength = 3;

    /// <summary>
    /// Values carried by the custom TaskDialog buttons and matched against
    /// dialogResult.ButtonData.Value after a failed login.
    /// </summary>
    private const int RetryCode = 0;
    private const int ContactSupportCode = 1;

    private ModelAction _modelAction;
    private Cache _cache;
    /// <summary>
    /// True from BeginLogin until a failed attempt finishes. On success it stays true, so later
    /// clicks are ignored while the window closes.
    /// </summary>
    private bool _isLoggingIn;

    public static readonly RoutedUICommand CreateAccountCommand;
    public static readonly RoutedUICommand SupportWebsiteCommand;
    public static readonly RoutedUICommand ForgotPasswordCommand;

    static LoginDialog()
    {
      CreateAccountCommand = new RoutedUICommand( "Create a new Meldatec account", "CreateAccountCommand", typeof( LoginDialog ) );
      SupportWebsiteCommand = new RoutedUICommand( "View the support website", "SupportWebsiteCommand", typeof( LoginDialog ) );
      ForgotPasswordCommand = new RoutedUICommand( "Recover your password", "ForgotPasswordUri", typeof( LoginDialog ) );
    }

    public LoginDialog()
    {
      InitializeComponent();

      Loaded += LoginDialog_Loaded;
      Closing += LoginDialog_Closing;

      // Each command is bound to a handler that opens a web page and marks the event handled.
      CommandBindings.Add( new CommandBinding( CreateAccountCommand, CreateAccountCommand_Executed ) );
      CommandBindings.Add( new CommandBinding( SupportWebsiteCommand, SupportWebsiteCommand_Executed ) );
      CommandBindings.Add( new CommandBinding( ForgotPasswordCommand, ForgotPasswordCommand_Executed ) );
    }

    private void LoginDialog_Loaded( object sender, RoutedEventArgs e )
    {
      //Restore the dialog position from the last login.
      UserSettings.Instance.Positions[ "LoginDialog" ].Apply( this );

      CredentialStore store = Cache.GetCredentialStore();

      DataContext = store;

      // The list is bound to the store's Users with no selection, so no saved account starts
      // selected.
      ExistingUsersBox.ItemsSource = store.Users;
      ExistingUsersBox.SelectedItem = null;
        

      // Checkbox states come from the saved settings, and SignInButton_Clicked writes them back.
      RememberCheckBox.IsChecked = UserSettings.Instance.RememberMe;
      AutoLoginCheckBox.IsChecked = UserSettings.Instance.AutoLogin;

      EmailAddressTextBox.Focus();
      Activate();
      Focus();
    }

    private void LoginDialog_Closing( object sender, CancelEventArgs e )
    {
      //Remember dialog position for next login.
      UserSettings.Instance.Positions[ "LoginDialog" ] = new PositionData( this );
      // The position is saved on every close, whether the user signed in, cancelled or an update
      // was requested.
      UserSettings.Instance.Save();
    }

    public ModelAction ModelAction
    {
      get { return _modelAction; }
    }

    public Cache Cache
    {
      get { return _cache; }
    }

    /// <summary>
    /// Records that an update must be downloaded before closing, so ModelAction reports
    /// DownloadUpdate.
    /// </summary>
    public void UpdateRequired()
    {
      _modelAction = ModelAction.DownloadUpdate;
      Close();
    }

    private void SignInButton_Clicked( object sender, RoutedEventArgs e )
    {
      Control failureControl = null;
      PasswordBox passwordTextBox = null;
      // A button inside a saved-account list item carries that account's UserCredentials as its
      // DataContext. The main sign-in button does not, so null selects the typed-email path.
      UserCredentials credentials = ( (Button)sender ).DataContext as UserCredentials;
      bool rememberMe = false;
      bool autoLogin = false;

      if (credentials == null)
      {
        //Clicked from login button.
        string emailAddress = ValidateEmailAddress( EmailAddressTextBox );

        if ( emailAddress == null )
          return;

        //Are we logging in to another user?
        foreach ( UserCredentials c in Cache.GetAllCredentials() )
        {
          if ( c.EmailAddress == emailAddress )
          {
            credentials = c;
            break;
          }
        }

        //Create new credentials.
        if ( credentials == null )
          credentials = new UserCredentials( emailAddress );

        failureControl = EmailAddressTextBox;
        passwordTextBox = PasswordTextBox;
        rememberMe = RememberCheckBox.IsChecked ?? false;
        autoLogin = AutoLoginCheckBox.IsChecked ?? false;
        // The checkbox choices are saved here, before the password is validated, so they persist
        // even if validation then fails.
        UserSettings.Instance.RememberMe = rememberMe;
        UserSettings.Instance.AutoLogin = autoLogin;
        UserSettings.Instance.Save();
      }
      else
      {
        //Find password control.
        ListBoxItem item = ( sender as Button ).FindAncestor<ListBoxItem>();

        if ( item != null )
        {
          ContentPresenter presenter = item.FindChild<ContentPresenter>();
          // The password box is inside the item's data template, so it is found by name within the
          // template instance applied to the item's ContentPresenter.
          passwordTextBox = item.ContentTemplate.FindName( "PART_PasswordTextBox", presenter ) as PasswordBox;
        }

        failureControl = passwordTextBox;
        // Signing in from a saved account always asks the login to remember it; only auto-login
        // follows the checkbox.
        rememberMe = true;
        autoLogin = AutoLoginCheckBox.IsChecked ?? false;
        UserSettings.Instance.AutoLogin = autoLogin;
        UserSettings.Instance.Save();
      }

      // Reached with a null password box if the button is not inside a ListBoxItem, or if the
      // template has no PasswordBox named PART_PasswordTextBox.
      if ( passwordTextBox == null || credentials == null )
        return;

      //Validate password.
      string password = ValidatePassword( passwordTextBox );

      if ( password == null )
        return;

      //Is keyboard modifier ctrl pressed?  If so, ask for target uid to be impersonated.
      long? targetUid = null;

      // This is an exact comparison: Ctrl alone opens the prompt, but Ctrl+Shift does not. If the
      // prompt is cancelled or the input does not parse as a long, such as 12a, targetUid stays
      // null and the login goes ahead normally.
      if ( Keyboard.Modifiers == ModifierKeys.Control )
      {
        string uidString = SimpleInputBox.Show( this, "Meldatec", "Enter UID to impersonate:", null );

        if ( uidString != null )
        {
          long uid;

          if ( long.TryParse( uidString, out uid ) )
            targetUid = uid;
        }
      }

      //Enter login loop.
      BeginLogin( new LoginArgs( failureControl, credentials, password, targetUid, rememberMe ) );
    }

    private string ValidateEmailAddress( TextBox emailAddressTextBox )
    {
      string emailAddress = emailAddressTextBox.Text.Trim().ToLowerInvariant();

      if ( string.IsNullOrEmpty( emailAddress ) )
      {
        TaskDialog.Show( this, "Please enter your email address and password.", null, "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Error );
        emailAddressTextBox.Focus();
        emailAddressTextBox.SelectAll();
        return null;
      }

      if ( !MeldatecUtilities.StringUtils.EmailRegex.IsMatch( emailAddress ) )
      {
        TaskDialog.Show( this, "Please enter a valid email address. e.g., example@meldatec.com", null, "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Error );
        emailAddressTextBox.Focus();
        emailAddressTextBox.SelectAll();
        return null;
      }

      return emailAddress;
    }

    private string ValidatePassword( PasswordBox passwordTextBox )
    {
      // The password is used as typed, without trimming.
      string password = passwordTextBox.Password;

      if ( string.IsNullOrEmpty( password ) )
      {
        TaskDialog.Show( this, "Please enter your password.", null, "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Error );
        passwordTextBox.Focus();
        passwordTextBox.SelectAll();
        return null;
      }

      if ( password.Length < MinimumPasswordLength )
      {
        TaskDialog.Show( this, string.Format( "All paswords are over {0} characters. Please try again.", MinimumPasswordLength ), null, "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Error );
        passwordTextBox.Focus();
        passwordTextBox.SelectAll();
        return null;
      }

      return password;
    }

    private void BeginLogin( LoginArgs args )
    {
      // Stops a second click from starting a parallel login while one is running.
      if ( _isLoggingIn )
        return;

      _isLoggingIn = true;

      SetEnabled( false );

      Thread thread = new Thread( LoginInBackground );
      // A foreground thread, so the process is not ended while a login is still running.
      thread.IsBackground = false;
      thread.Name = "Login Background Thread";
      thread.Start( args );
    }

    private void SetEnabled( bool enabled )
    {
      Mouse.OverrideCursor = enabled ? null : Cursors.Wait;
      IsEnabled = enabled;
    }

    private void LoginInBackground( object state )
    {
      LoginArgs args = state as LoginArgs;

      //Login incompletely, use current cache.

      try
      {
        LoginResult result;

        // A null password comes only from Item_Clicked, for an account that has a SessionCookie.
        // The saved session is loaded and, on success, recorded as the last user.
        if ( args.Password == null )
        {
          Cache cache = new Cache( args.Credentials );
          result = cache.PostLoginLoad( false, false );

          if ( result.Successful )
          {
            UserSettings.Instance.LastUserID = result.Cache.UserID;
            UserSettings.Instance.IsFirstLogin = false;
            UserSettings.Instance.Save();
          }
        }
        else
        {
          //Login fully, clearing cache.
          result = Meldatec.Cache.Login( args.Credentials, args.Password, args.TargetUID, args.RememberMe );
        }

        //Successful login.
        if ( result.Successful )
        {
          // The results are written before the synchronous Dispatcher.Invoke that closes the
          // window, so they are already set when Close runs.
          _modelAction = ModelAction.ShowMainWindow;
          _cache = result.Cache;

          Dispatcher.Invoke( DispatcherPriority.Normal, new DummyDelegate( () =>
              {
                Mouse.OverrideCursor = null;
                Close();
              } ) );
        }

        //Failed login.
        else
        {
          _modelAction = ModelAction.Exit;
          _cache = null;

          // Cleared before dispatching, so that Retry, which calls BeginLogin from inside the
          // delegate below, is not turned away by the guard.
          _isLoggingIn = false;

          Dispatcher.Invoke( DispatcherPriority.Normal, new DummyDelegate( () =>
              {
                SetEnabled( true );

                string title = null;
                TaskDialogButtonData[] buttons = null;

                // Message priority: no network first, then a non-success service return code, then
                // a load failure reported through LoadMessage.
                if ( !result.NetworkFound )
                {
                  title = "Network connection not found.";
                  buttons = new[] { new TaskDialogButtonData( RetryCode, "Retry", "Try to connect to the Meldatec service again.", true ) };
                }

                else if ( result.ReturnCode != MediaService.ReturnCode.OkSuccess )
                {
                  // Only a disabled account gets an extra Contact Support choice. Other codes show
                  // a plain OK dialog, and unlisted codes show their enum name.
                  switch ( result.ReturnCode )
                  {
                    //Disabled account.
                    case MediaService.ReturnCode.ErrorAccountDisabled:
                      title = "Your account has been disabled.";
                      buttons = new[] { new TaskDialogButtonData( ContactSupportCode, "Contact Support", "View Meldatec support options.", true ) };
                      break;

                    //Incorrect password.
                    case MediaService.ReturnCode.ErrorIncorrectPassword:
                      title = "Your email address or password is incorrect.";
                      break;

                    //Service down.
                    case MediaService.ReturnCode.ErrorServiceDown:
                      title = "Service temporarily down. Please try again later.";
                      break;

                    default:
                      title = string.Format( "Service error: {0}", result.ReturnCode );
                      break;
                  }
                }

                else
                {
                  title = result.LoadMessage;

                  // Clearing and saving the SessionCookie means Item_Clicked will ask for a
                  // password next time instead of trying the saved session again. The list is
                  // reloaded so it shows the change.
                  if ( !result.CacheOk )
                  {
                    //Remove bad cookie from saved credentials.
                    args.Credentials.SessionCookie = null;
                    Meldatec.Cache.UpdateUserCredentials( args.Credentials );
                    ExistingUsersBox.ItemsSource = Meldatec.Cache.GetAllCredentials();
                    ExistingUsersBox.SelectedItem = null;
                  }
                }

                // Focus returns to the field that started the attempt: the email box for typed
                // sign-in, the item's password box for a saved account, and none for session
                // reuse.
                if ( args.FailureControl != null )
                {
                  args.FailureControl.Focus();

                  if ( args.FailureControl is TextBox )
                  {
                    ( args.FailureControl as TextBox ).SelectAll();
                  }

                  else if ( args.FailureControl is PasswordBox )
                  {
                    ( args.FailureControl as PasswordBox ).SelectAll();
                  }
                }

                // With no custom buttons only OK is offered; otherwise the dialog shows Cancel
                // beside them.
                if ( buttons == null )
                {
                  TaskDialog.Show( this, "Unable to Sign In", title, "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Error );
                }

                else
                {
                  TaskDialogResult dialogResult = TaskDialog.Show( this, "Unable to Sign In", title, "Meldatec",
                    TaskDialogButtons.Cancel, TaskDialogIcon.Error, true, buttons );

                  if ( dialogResult.StandardButton == TaskDialogButtons.Cancel )
                    return;

                  if ( dialogResult.ButtonData == null )
                    return;

                  // Retry reuses the same LoginArgs, including the password and any impersonation
                  // UID.
                  switch ( dialogResult.ButtonData.Value )
                  {
                    case RetryCode:
                      BeginLogin( args );
                      break;

                    case ContactSupportCode:
                      BrowserUtils.Launch( BrowserUtils.ContactUri );
                      break;
                  }
                }
              } ) );
        }
      }
      catch ( Exception ex )
      {
        // The exception is reported together with the credentials before the user sees the error
        // details.
        Diagnostics.Reporter.Report( Diagnostics.ReportEvent.FromException( args.Credentials, "LoginDialog.LoginInBackground", ex, true ), false );

        Dispatcher.Invoke( DispatcherPriority.Normal, new DummyDelegate( () =>
          {
            SetEnabled( true );
            TaskDialog.Show( this, "Error Signing In", "An unknown error occured while signing in to the service.", "Meldatec", "More Information", ex.ToString(), TaskDialogButtons.OK, TaskDialogIcon.Error );
          } ) );

        // Invoke is synchronous, so the flag is cleared only after the error-dialog delegate has
        // returned.
        _isLoggingIn = false;
      }
    }

    private void CreateAccountCommand_Executed( object sender, ExecutedRoutedEventArgs e )
    {
      e.Handled = true;
      BrowserUtils.Launch( BrowserUtils.NewUserUri );
    }

    private void SupportWebsiteCommand_Executed( object sender, ExecutedRoutedEventArgs e )
    {
      e.Handled = true;
      BrowserUtils.Launch( BrowserUtils.SupportUri );
    }

    private void ForgotPasswordCommand_Executed( object sender, ExecutedRoutedEventArgs e )
    {
      e.Handled = true;
      BrowserUtils.Launch( BrowserUtils.ForgotPasswordUri );
    }

    /// <summary>
    /// Same action as ForgotPasswordCommand, for a mouse-click target instead of a command source.
    /// </summary>
    private void ForgotPassword_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
    {
      e.Handled = true;
      BrowserUtils.Launch( BrowserUtils.ForgotPasswordUri );
    }

    private void CancelButton_Click( object sender, RoutedEventArgs e )
    {
      _modelAction = ModelAction.Exit;
      Close();
    }

    private void Item_Clicked( object sender, MouseButtonEventArgs e )
    {
        // Starts from the element actually clicked and walks up to its list item; clicks outside
        // any item are ignored.
        ListBoxItem item = (e.OriginalSource as DependencyObject).FindAncestor<ListBoxItem>();

        if ( item == null )
        return;

      //Select item.
      UserCredentials credentials = item.DataContext as UserCredentials;

      //Automatically login to cache?
      if ( credentials.SessionCookie != null )
      {
        // An account with a saved session signs in at once with a null password, skipping the
        // password box.
        BeginLogin( new LoginArgs( null, credentials, null, null, false ) );
        Focus();
        return;
      }

      ExistingUsersBox.SelectedItem = credentials;

      ContentPresenter presenter = item.FindChild<ContentPresenter>();
      // Otherwise the account is selected and its templated password box is focused, using the
      // same lookup as SignInButton_Clicked.
      PasswordBox passwordTextBox = item.ContentTemplate.FindName( "PART_PasswordTextBox", presenter ) as PasswordBox;
      passwordTextBox.Focus();
    }

    private void ExistingUsersBox_GotFocus( object sender, RoutedEventArgs e )
    {
      // Focus in the saved-accounts list swaps the new-user panel for the another-account panel;
      // LostFocus and AnotherAccount_Clicked swap them back.
      AnotherAccountBox.Visibility = Visibility.Visible;
      NewUserBox.Visibility = Visibility.Collapsed;
    }

    private void ExistingUsersBox_LostFocus( object sender, RoutedEventArgs e )
    {
      //Did we lose focus to one of our children?
      IInputElement focusedChild = FocusManager.GetFocusedElement( this );

      // LostFocus also fires when focus moves to an element inside the list, such as an item's
      // password box. The panels switch back only if focus is outside the list or unknown.
      if ( focusedChild == null || !ExistingUsersBox.IsAncestorOf( focusedChild as DependencyObject ) )
      {
        ExistingUsersBox.SelectedItem = null;
        AnotherAccountBox.Visibility = Visibility.Collapsed;
        NewUserBox.Visibility = Visibility.Visible;
      }
    }

    private void AnotherAccount_Clicked( object sender, MouseButtonEventArgs e )
    {
      AnotherAccountBox.Visibility = Visibility.Collapsed;
      NewUserBox.Visibility = Visibility.Visible;
      EmailAddressTextBox.Focus();
    }
  }
}
