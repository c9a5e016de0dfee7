/*
 * Holds one selectable connection for a WPF list: a service public profile, a display name and a
 * checked flag, all stored as dependency properties so bindings see their changes, with ServiceID
 * read through from the profile.
 */
using System.Windows;
using System.Windows.Automation;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Dialogs
{
    public class ConnectionEntry : DependencyObject
    {
        public static readonly DependencyProperty PublicProfileProperty = DependencyProperty.Register("PublicProfile", typeof(ServicePublicProfile), typeof(ConnectionEntry), new UIPropertyMetadata(null));
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(ConnectionEntry), new UIPropertyMetadata(null));
        /// <summary>
        /// Name and PublicProfile start as null, IsChecked as false, until set or bound.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(ConnectionEntry), new UIPropertyMetadata(false));

        public ServicePublicProfile PublicProfile
        {
            get { return (ServicePublicProfile)GetValue(PublicProfileProperty); }
            set { SetValue(PublicProfileProperty, value); }
        }
        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        /// <summary>
        /// ServiceID is not stored or registered, so bindings get no change notice when
        /// PublicProfile changes, and reading it while PublicProfile is null throws
        /// NullReferenceException.
        /// </summary>
        public long ServiceID
        {
            get { return PublicProfile.UserID; }
        }
    }
}
