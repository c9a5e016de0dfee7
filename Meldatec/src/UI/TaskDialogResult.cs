/*
 * Carries what a task dialog produced: the clicked button, the selected radio button, the standard
 * button, the button data and the verification state. Setters are internal, so only code in this
 * assembly fills it.
 */
namespace Meldatec.UI
{
    public sealed class TaskDialogResult
    {
        private object _button;
        private object _radioButton;
        private TaskDialogButtons _standardButton;
        private TaskDialogButtonData _buttonData;
        private bool _isVerified;

        /// <summary>
        /// Button and RadioButton are typed as object, so callers cast them to whatever the dialog
        /// stored.
        /// </summary>
        public object Button
        {
            get { return _button; }
            internal set { _button = value; }
        }

        public object RadioButton
        {
            get { return _radioButton; }
            internal set { _radioButton = value; }
        }

        public TaskDialogButtons StandardButton
        {
            get { return _standardButton; }
            internal set { _standardButton = value; }
        }

        public TaskDialogButtonData ButtonData
        {
            get { return _buttonData; }
            internal set { _buttonData = value; }
        }

        public bool IsVerified
        {
            get { return _isVerified; }
            internal set { _isVerified = value; }
        }
    }
}
