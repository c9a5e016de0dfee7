namespace Meldatec.UI
{
    /// <summary>
    /// Describes one dialog button. Value is what the result reports. Only the standard-button
    /// constructors also set Button and IsButtonValue, which lets a standard button be told apart
    /// from a custom one.
    /// </summary>
    public sealed class TaskDialogButtonData
    {
        private string _header;
        private string _content;
        private bool _isDefault;
        private bool _isCancel;
        private int _value;
        private TaskDialogButtons _button;
        private bool _isButtonValue;

        /// <summary>
        /// Generic constructor meant only for internal initialization purposes.
        /// </summary>
        private TaskDialogButtonData(string header, string content, bool isDefault)
        {
            Header = header;
            Content = content;
            IsDefault = isDefault;
        }

        /// <summary>
        /// Constructs a button data that takes in a custom value that could be returned in the 
        /// TaskDialogResult when this button is clicked.
        /// </summary>
        public TaskDialogButtonData(int value, string header, string content, bool isDefault)
            : this(header, content, isDefault)
        {
            // The custom-value overloads without isCancel leave IsCancel false, Button at its
            // default and IsButtonValue false.
            Value = value;
        }

        /// <summary>
        /// Constructs a button data that takes in a custom value that could be returned in the 
        /// TaskDialogResult when this button is clicked.
        /// </summary>
        /// <param name="isCancel">Used to set the cancel property that would be used to determine button click state.</param>
        public TaskDialogButtonData(int value, string header, string content, bool isDefault, bool isCancel)
            : this(header, content, isDefault)
        {
            // This is the only overload that sets IsCancel; the (value, header, isDefault,
            // isCancel) overload routes through here with null content.
            Value = value;
            IsCancel = isCancel;
        }

        /// <summary>
        /// Constructs a button data that takes in a custom value that could be returned in the 
        /// TaskDialogResult when this button is clicked.
        /// </summary>
        public TaskDialogButtonData(int value, string header, string content)
            : this(value, header, content, false)
        {
        }

        /// <summary>
        /// Constructs a button data that takes in a custom value that could be returned in the 
        /// TaskDialogResult when this button is clicked.
        /// </summary>
        public TaskDialogButtonData(int value, string header)
            : this(value, header, null, false)
        {
        }

        /// <summary>
        /// Constructs a button data that takes in a custom value that could be returned in the 
        /// TaskDialogResult when this button is clicked.
        /// </summary>
        public TaskDialogButtonData(int value, string header, bool isDefault)
            : this(value, header, null, isDefault)
        {
        }

        /// <summary>
        /// Constructs a button data that takes in a custom value that could be returned in the 
        /// TaskDialogResult when this button is clicked.
        /// </summary>
        public TaskDialogButtonData(int value, string header, bool isDefault, bool isCancel)
            : this(value, header, null, isDefault, isCancel)
        {
        }

        /// <summary>
        /// Constructs a button data that takes a standard button. The ButtonType
        /// determines the value that will be returned in the TaskDialogResult.
        /// </summary>
        public TaskDialogButtonData(TaskDialogButtons button, string header, string content, bool isDefault)
            : this((int)button, header, content, isDefault)
        {
            // The chained constructor has already stored the enum's integer in Value, so Value and
            // Button agree for standard buttons.
            Button = button;
            IsButtonValue = true;
        }

        /// <summary>
        /// Constructs a button data that takes a standard button. The ButtonType
        /// determines the value that will be returned in the TaskDialogResult.
        /// </summary>
        public TaskDialogButtonData(TaskDialogButtons button, string header, string content)
            : this(button, header, content, false)
        {
        }

        public string Header
        {
            get { return _header; }
            set { _header = value; }
        }

        public string Content
        {
            get { return _content; }
            set { _content = value; }
        }

        public bool IsDefault
        {
            get { return _isDefault; }
            set { _isDefault = value; }
        }

        public bool IsCancel
        {
            get { return _isCancel; }
            set { _isCancel = value; }
        }

        public int Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public TaskDialogButtons Button
        {
            get { return _button; }
            set { _button = value; }
        }

        /// <summary>
        /// Set only by the standard-button constructors; the private setter keeps it fixed after
        /// construction.
        /// </summary>
        internal bool IsButtonValue
        {
            get { return _isButtonValue; }
            private set { _isButtonValue = value; }
        }

        /// <summary>
        /// Returns Content, not Header. The overloads without a content argument leave it null.
        /// </summary>
        public override string ToString()
        {
            return Content;
        }
    }
}
