/*
 * Asks for a verification code in one of two modes chosen by the request's digit count: a fixed
 * number of digits, with larger centered text and automatic submission, or free text of at least
 * three characters. Both the OK command and the Code setter call Accept, and the _closed flag
 * keeps Accept from acting after the window has closed or after it has already accepted once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.UI;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.ViewModels.Login
{
    /// <summary>
    /// Dialog pro ověřovací kód. Má-li kód pevný počet číslic, potvrdí se
    /// automaticky, jakmile je zadán celý.
    /// </summary>
    public sealed class LoginCodeViewModel : WindowViewModel
    {
        private readonly int _digits;
        private string _error;
        private bool _closed;
        private string _code = "";

        public LoginCodeViewModel(CodePromptRequest request)
        {
            // A value above zero turns on fixed-length digit mode, and every display property
            // below switches on it.
            _digits = request.Digits;
            Title = request.Title;
            Message = request.Message;
            OkText = request.OkText;
            Headline = request.Headline ?? new[] { L.T("ui.loginCode.headline1"), L.T("ui.loginCode.headline2") };
            _error = request.Error ?? "";
            // In digit mode the caption always comes from the app-code resource, and any caption
            // in the request is ignored.
            FieldCaption = _digits > 0
                ? L.T("ui.loginCode.appCode")
                : (request.FieldCaption ?? L.T("ui.loginCode.code"));
            OkCommand = new RelayCommand(Accept);
        }

        public string Title { get; }

        public string Message { get; }

        public string OkText { get; }

        public string[] Headline { get; }

        public string FieldCaption { get; }

        public bool IsDigits => _digits > 0;

        /// <summary>Pevná délka kódu; 0 znamená bez omezení.</summary>
        public int MaxLength => _digits;

        public double CodeFontSize => _digits > 0 ? 24 : 16;

        public TextAlignment CodeAlignment => _digits > 0 ? TextAlignment.Center : TextAlignment.Left;

        public string Code
        {
            get => _code;
            set
            {
                // Auto-submit happens only when Set returns false-free (the value changed), digit
                // mode is on and the digits-only Value has exactly the required length; with 6
                // digits, typing "123 456" gives Value "123456" and submits.
                if (!Set(ref _code, value) || _digits <= 0 || Value.Length != _digits)
                    return;
                // When a synchronization context exists, Accept is posted to it so that it runs
                // after the setter has returned instead of inside the binding update.
                var context = SynchronizationContext.Current;
                if (context != null)
                    context.Post(_ => Accept(), null);
                else
                    Accept();
            }
        }

        /// <summary>Při pevné délce jen číslice, jinak oříznuté zadání.</summary>
        public string Value => _digits > 0
            ? new string(Code.Where(char.IsDigit).ToArray())
            : Code.Trim();

        public string Error
        {
            get => _error;
            private set => Set(ref _error, value);
        }

        public event Action FocusCodeRequested;

        public ICommand OkCommand { get; }

        /// <summary>
        /// Marks the dialog closed so that an Accept already posted by the Code setter does
        /// nothing.
        /// </summary>
        public override void OnClosed() => _closed = true;

        private void Accept()
        {
            if (_closed)
                return;

            // With 6 digits, an entry of "12a34" keeps only "1234" (4 digits), so the error names
            // the required count and the field is refocused.
            if (_digits > 0 && Value.Length < _digits)
            {
                Error = L.N("ui.loginCode.allDigits", _digits);
                FocusCodeRequested?.Invoke();
                return;
            }

            // A free-text code must have at least 3 characters after trimming; "ab " fails.
            if (_digits == 0 && Value.Length < 3)
            {
                Error = L.T("ui.loginCode.fewChars");
                FocusCodeRequested?.Invoke();
                return;
            }

            // The flag is set before RequestClose so that a second path, such as Enter pressed
            // together with a posted auto-submit, cannot close the dialog twice.
            _closed = true;
            RequestClose(true);
        }
    }
}
