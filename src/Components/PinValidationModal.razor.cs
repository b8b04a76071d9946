/*
 * Shows a modal that asks for a six-digit PIN before an action runs, with a security-question
 * recovery form as a second mode, and reports the outcome to the parent through OnVerified or
 * OnCancel. BuildRenderTree draws the PIN keypad or the recovery form depending on isRecovering.
 * Clicks and key presses go to AppendDigit, DeleteLastDigit, ToggleRecovery and Cancel. The sixth
 * digit triggers VerifyPin, which checks it through SecurityService against the hash in the
 * SettingsConfig loaded by OnParametersSetAsync. VerifyRecoveryAnswer checks the recovery answer
 * the same way. All mode and input state lives in private fields that ResetState clears whenever
 * the modal is shown, verified or cancelled.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DalmeRex.Services;
using DalmeRex.Data.Models;

namespace DalmeRex.Components
{
    /// <summary>
    /// Builds its render tree by hand instead of from Razor markup. The sequence numbers passed to
    /// the builder are fixed per call site, including inside loops, so the diffing can match
    /// elements between renders.
    /// </summary>
    public class PinValidationModal : ComponentBase
    {
        [Inject] private SecurityService SecurityService { get; set; }
        [Inject] private SettingsService SettingsService { get; set; }

        /// <summary>
        /// When false, BuildRenderTree emits nothing at all, including the style block, and
        /// OnParametersSetAsync skips both loading settings and resetting state.
        /// </summary>
        [Parameter] public bool IsVisible { get; set; }
        [Parameter] public string ActionName { get; set; } = "";
        /// <summary>
        /// Invoked only after a correct PIN or recovery answer, and only after ResetState has
        /// cleared the entered values.
        /// </summary>
        [Parameter] public EventCallback OnVerified { get; set; }
        [Parameter] public EventCallback OnCancel { get; set; }

        /// <summary>
        /// Holds at most six characters. AppendDigit refuses a seventh, and VerifyPin clears the
        /// field on a wrong PIN.
        /// </summary>
        private string enteredPin = "";
        private string recoveryAnswer = "";
        private string errorMessage = "";
        /// <summary>
        /// While true, the card gets the shake-error class. VerifyPin and VerifyRecoveryAnswer set
        /// it on failure and clear it 500 ms later, the same length as the shake animation in
        /// ModalStyles.
        /// </summary>
        private bool hasError;
        /// <summary>
        /// Chooses between the keypad view and the recovery form. It also turns off keyboard
        /// handling and auto-focus in HandleKeyDown and OnAfterRenderAsync, so typing in the answer
        /// box is not treated as PIN input.
        /// </summary>
        private bool isRecovering;
        /// <summary>
        /// Loaded on the first parameter set while visible, then kept for the life of the
        /// component. While it is null, both verify methods return without doing anything, and
        /// GetQuestionText shows its fallback text.
        /// </summary>
        private SettingsConfig config;

        /// <summary>
        /// Captured from the overlay div so OnAfterRenderAsync can give it keyboard focus and
        /// HandleKeyDown receives key presses.
        /// </summary>
        private ElementReference modalContainer;

        /// <summary>
        /// The index stored in config.SecurityQuestionIndex selects an entry. GetQuestionText
        /// accepts only 1 to Length - 1, so entry 0 is never shown as a question.
        /// </summary>
        private static readonly string[] SecurityQuestions = new[]
        {
            "اختر سؤال الأمان...",
            "ما هو اسم أول معلم تعلمت على يده؟",
            "ما هو اسم أول مدرسة التحقت بها؟",
            "ما هي المدينة التي ولد فيها والدك؟",
            "ما هو اسم صديق طفولتك المقرب؟"
        };

        /// <summary>
        /// Static SVG icon markup, inserted with AddMarkupContent, so it is not escaped and is not
        /// diffed element by element.
        /// </summary>
        private const string LockIconMarkup =
            "<div class=\"lock-icon-wrapper\"><svg width=\"32\" height=\"32\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\" ry=\"2\"></rect>\n" +
            "                            <path d=\"M7 11V7a5 5 0 0 1 10 0v4\"></path></svg></div>\n" +
            "                    ";

        private const string BackspaceIconMarkup =
            "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M21 4H8l-7 8 7 8h13a2 2 0 0 0 2-2V6a2 2 0 0 0-2-2z\"></path>\n" +
            "                            <line x1=\"18\" y1=\"9\" x2=\"12\" y2=\"15\"></line>\n" +
            "                            <line x1=\"12\" y1=\"9\" x2=\"18\" y2=\"15\"></line></svg>";

        /// <summary>
        /// The whole recovery header, with its icon, title and description, is one markup block, so
        /// BuildRecoveryForm emits it with a single call.
        /// </summary>
        private const string RecoveryHeaderMarkup =
            "<div class=\"pin-modal-header\"><div class=\"lock-icon-wrapper recovery\"><svg width=\"32\" height=\"32\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle>\n" +
            "                            <path d=\"M9.09 9a3 3 0 0 1 5.83 1c0 2-3 3-3 3\"></path>\n" +
            "                            <line x1=\"12\" y1=\"17\" x2=\"12.01\" y2=\"17\"></line></svg></div>\n" +
            "                    <h3>استعادة رمز PIN</h3>\n" +
            "                    <p class=\"action-desc\">يرجى الإجابة على سؤال الأمان لاستعادة الوصول</p></div>";

        /// <summary>
        /// Emitted inside the component's output only while the modal is visible. The rules rely on
        /// --primary and --accent CSS variables, which must be defined elsewhere on the page.
        /// </summary>
        private const string ModalStyles =
            "<style>\n" +
            "        .pin-modal-overlay {\n" +
            "            position: fixed;\n" +
            "            top: 0;\n" +
            "            left: 0;\n" +
            "            right: 0;\n" +
            "            bottom: 0;\n" +
            "            background: rgba(15, 23, 42, 0.45);\n" +
            "            backdrop-filter: blur(16px);\n" +
            "            -webkit-backdrop-filter: blur(16px);\n" +
            "            display: flex;\n" +
            "            align-items: center;\n" +
            "            justify-content: center;\n" +
            "            z-index: 10000;\n" +
            "            animation: fadeIn 0.3s ease;\n" +
            "        }\n" +
            "\n" +
            "        .pin-modal-card {\n" +
            "            background: rgba(255, 255, 255, 0.85);\n" +
            "            border: 1px solid rgba(255, 255, 255, 0.4);\n" +
            "            border-radius: 28px;\n" +
            "            padding: 30px 24px;\n" +
            "            width: 380px;\n" +
            "            box-shadow: 0 25px 50px -12px rgba(0, 0, 0, 0.25);\n" +
            "            text-align: center;\n" +
            "            direction: rtl;\n" +
            "            backdrop-filter: blur(10px);\n" +
            "            -webkit-backdrop-filter: blur(10px);\n" +
            "        }\n" +
            "\n" +
            "        .pin-modal-header {\n" +
            "            margin-bottom: 25px;\n" +
            "        }\n" +
            "\n" +
            "        .lock-icon-wrapper {\n" +
            "            width: 64px;\n" +
            "            height: 64px;\n" +
            "            background: rgba(6, 78, 59, 0.1);\n" +
            "            color: var(--primary);\n" +
            "            border-radius: 20px;\n" +
            "            display: flex;\n" +
            "            align-items: center;\n" +
            "            justify-content: center;\n" +
            "            margin: 0 auto 15px;\n" +
            "            border: 1px solid rgba(6, 78, 59, 0.15);\n" +
            "        }\n" +
            "\n" +
            "        .lock-icon-wrapper.recovery {\n" +
            "            background: rgba(212, 175, 55, 0.1);\n" +
            "            color: var(--accent);\n" +
            "            border: 1px solid rgba(212, 175, 55, 0.15);\n" +
            "        }\n" +
            "\n" +
            "        .pin-modal-header h3 {\n" +
            "            font-size: 1.25rem;\n" +
            "            font-weight: 800;\n" +
            "            color: #1e293b;\n" +
            "            margin: 0 0 8px;\n" +
            "        }\n" +
            "\n" +
            "        .action-desc {\n" +
            "            font-size: 0.9rem;\n" +
            "            color: #64748b;\n" +
            "            margin: 0;\n" +
            "        }\n" +
            "\n" +
            "        /* PIN Dots */\n" +
            "        .pin-dots-container {\n" +
            "            display: flex;\n" +
            "            justify-content: center;\n" +
            "            gap: 12px;\n" +
            "            margin: 20px 0 15px;\n" +
            "            direction: ltr; /* dots read left to right */\n" +
            "        }\n" +
            "\n" +
            "        .pin-dot {\n" +
            "            width: 14px;\n" +
            "            height: 14px;\n" +
            "            border-radius: 50%;\n" +
            "            border: 2px solid #cbd5e1;\n" +
            "            background: transparent;\n" +
            "            transition: all 0.2s cubic-bezier(0.4, 0, 0.2, 1);\n" +
            "        }\n" +
            "\n" +
            "        .pin-dot.filled {\n" +
            "            background: var(--primary);\n" +
            "            border-color: var(--primary);\n" +
            "            transform: scale(1.15);\n" +
            "            box-shadow: 0 0 8px rgba(6, 78, 59, 0.3);\n" +
            "        }\n" +
            "\n" +
            "        .error-text {\n" +
            "            color: #ef4444;\n" +
            "            font-size: 0.85rem;\n" +
            "            font-weight: 700;\n" +
            "            margin-bottom: 15px;\n" +
            "            animation: fadeIn 0.2s ease;\n" +
            "        }\n" +
            "\n" +
            "        /* Keypad */\n" +
            "        .keypad-grid {\n" +
            "            display: grid;\n" +
            "            grid-template-columns: repeat(3, 1fr);\n" +
            "            gap: 12px;\n" +
            "            margin: 10px 0 20px;\n" +
            "            justify-items: center;\n" +
            "        }\n" +
            "\n" +
            "        .keypad-btn {\n" +
            "            width: 68px;\n" +
            "            height: 68px;\n" +
            "            border-radius: 50%;\n" +
            "            border: 1px solid rgba(0, 0, 0, 0.05);\n" +
            "            background: rgba(255, 255, 255, 0.9);\n" +
            "            font-size: 1.5rem;\n" +
            "            font-weight: 700;\n" +
            "            color: #334155;\n" +
            "            cursor: pointer;\n" +
            "            display: flex;\n" +
            "            align-items: center;\n" +
            "            justify-content: center;\n" +
            "            transition: all 0.15s cubic-bezier(0.4, 0, 0.2, 1);\n" +
            "            box-shadow: 0 2px 4px rgba(0, 0, 0, 0.02);\n" +
            "        }\n" +
            "\n" +
            "        .keypad-btn:hover {\n" +
            "            background: #f1f5f9;\n" +
            "            transform: scale(1.05);\n" +
            "        }\n" +
            "\n" +
            "        .keypad-btn:active {\n" +
            "            background: #e2e8f0;\n" +
            "            transform: scale(0.95);\n" +
            "        }\n" +
            "\n" +
            "        .keypad-btn.text-btn {\n" +
            "            border: none;\n" +
            "            background: transparent;\n" +
            "            font-size: 0.85rem;\n" +
            "            font-weight: 700;\n" +
            "            color: #64748b;\n" +
            "            border-radius: 12px;\n" +
            "            width: 80px;\n" +
            "            box-shadow: none;\n" +
            "        }\n" +
            "\n" +
            "        .keypad-btn.text-btn:hover {\n" +
            "            color: var(--primary);\n" +
            "            background: rgba(6, 78, 59, 0.05);\n" +
            "        }\n" +
            "\n" +
            "        .keypad-btn.icon-btn {\n" +
            "            border: none;\n" +
            "            background: transparent;\n" +
            "            color: #64748b;\n" +
            "            box-shadow: none;\n" +
            "        }\n" +
            "\n" +
            "        .keypad-btn.icon-btn:hover {\n" +
            "            color: #ef4444;\n" +
            "            background: rgba(239, 68, 68, 0.05);\n" +
            "        }\n" +
            "\n" +
            "        .pin-modal-footer {\n" +
            "            border-top: 1px solid #e2e8f0;\n" +
            "            padding-top: 18px;\n" +
            "        }\n" +
            "\n" +
            "        .cancel-btn {\n" +
            "            width: 100%;\n" +
            "            padding: 12px;\n" +
            "            border-radius: 14px;\n" +
            "            border: 1px solid #e2e8f0;\n" +
            "            background: white;\n" +
            "            color: #64748b;\n" +
            "            font-weight: 700;\n" +
            "            cursor: pointer;\n" +
            "            transition: 0.2s;\n" +
            "        }\n" +
            "\n" +
            "        .cancel-btn:hover {\n" +
            "            background: #f8fafc;\n" +
            "            color: #1e293b;\n" +
            "        }\n" +
            "\n" +
            "        /* Recovery Mode UI */\n" +
            "        .recovery-form {\n" +
            "            text-align: right;\n" +
            "        }\n" +
            "\n" +
            "        .question-box {\n" +
            "            background: #f8fafc;\n" +
            "            border: 1px solid #e2e8f0;\n" +
            "            border-radius: 14px;\n" +
            "            padding: 14px;\n" +
            "            margin-bottom: 15px;\n" +
            "        }\n" +
            "\n" +
            "        .question-label {\n" +
            "            display: block;\n" +
            "            font-size: 0.8rem;\n" +
            "            font-weight: 700;\n" +
            "            color: #64748b;\n" +
            "            margin-bottom: 5px;\n" +
            "        }\n" +
            "\n" +
            "        .question-text {\n" +
            "            font-size: 0.95rem;\n" +
            "            font-weight: 800;\n" +
            "            color: var(--primary);\n" +
            "        }\n" +
            "\n" +
            "        .answer-box {\n" +
            "            margin-bottom: 20px;\n" +
            "        }\n" +
            "\n" +
            "        .recovery-input {\n" +
            "            width: 100%;\n" +
            "            padding: 12px 16px;\n" +
            "            border-radius: 14px;\n" +
            "            border: 1.5px solid #cbd5e1;\n" +
            "            outline: none;\n" +
            "            font-size: 0.95rem;\n" +
            "            font-weight: 700;\n" +
            "            transition: 0.2s;\n" +
            "            text-align: center;\n" +
            "        }\n" +
            "\n" +
            "        .recovery-input:focus {\n" +
            "            border-color: var(--primary);\n" +
            "            box-shadow: 0 0 0 3px rgba(6, 78, 59, 0.15);\n" +
            "        }\n" +
            "\n" +
            "        .recovery-actions {\n" +
            "            display: flex;\n" +
            "            gap: 10px;\n" +
            "        }\n" +
            "\n" +
            "        .verify-btn {\n" +
            "            flex: 2;\n" +
            "            padding: 12px;\n" +
            "            border-radius: 14px;\n" +
            "            border: none;\n" +
            "            background: var(--primary);\n" +
            "            color: white;\n" +
            "            font-weight: 700;\n" +
            "            cursor: pointer;\n" +
            "            transition: 0.2s;\n" +
            "            box-shadow: 0 4px 6px -1px rgba(6, 78, 59, 0.2);\n" +
            "        }\n" +
            "\n" +
            "        .verify-btn:hover {\n" +
            "            opacity: 0.9;\n" +
            "            transform: translateY(-1px);\n" +
            "        }\n" +
            "\n" +
            "        .back-btn {\n" +
            "            flex: 1;\n" +
            "            padding: 12px;\n" +
            "            border-radius: 14px;\n" +
            "            border: 1px solid #e2e8f0;\n" +
            "            background: white;\n" +
            "            color: #64748b;\n" +
            "            font-weight: 700;\n" +
            "            cursor: pointer;\n" +
            "            transition: 0.2s;\n" +
            "        }\n" +
            "\n" +
            "        .back-btn:hover {\n" +
            "            background: #f8fafc;\n" +
            "            color: #1e293b;\n" +
            "        }\n" +
            "\n" +
            "        /* Animations */\n" +
            "        @keyframes fadeIn {\n" +
            "            from { opacity: 0; }\n" +
            "            to { opacity: 1; }\n" +
            "        }\n" +
            "\n" +
            "        .animate-up {\n" +
            "            animation: slideUp 0.3s cubic-bezier(0.34, 1.56, 0.64, 1);\n" +
            "        }\n" +
            "\n" +
            "        @keyframes slideUp {\n" +
            "            from { transform: translateY(20px); opacity: 0; }\n" +
            "            to { transform: translateY(0); opacity: 1; }\n" +
            "        }\n" +
            "\n" +
            "        /* Error shake animation */\n" +
            "        .shake-error {\n" +
            "            animation: shake 0.5s ease-in-out;\n" +
            "        }\n" +
            "\n" +
            "        @keyframes shake {\n" +
            "            0%, 100% { transform: translateX(0); }\n" +
            "            10%, 30%, 50%, 70%, 90% { transform: translateX(-6px); }\n" +
            "            20%, 40%, 60%, 80% { transform: translateX(6px); }\n" +
            "        }\n" +
            "    </style>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Returning before any builder call renders an empty tree, which removes the overlay
            // and styles from the DOM.
            if (!IsVisible) return;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pin-modal-overlay");
            // A tabindex of 0 lets the overlay div take focus, so its onkeydown handler receives
            // digits, Backspace and Escape without a focused button.
            builder.AddAttribute(2, "tabindex", "0");
            builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            // The reference is only valid after this render completes, which is why focusing
            // happens in OnAfterRenderAsync.
            builder.AddElementReferenceCapture(4, value => modalContainer = value);

            builder.OpenElement(5, "div");
            // Produces "pin-modal-card shake-error animate-up" while hasError is true, and
            // "pin-modal-card  animate-up" otherwise. Dropping the class and adding it back is
            // what replays the shake.
            builder.AddAttribute(6, "class", "pin-modal-card " + (hasError ? "shake-error" : "") + " animate-up");

            if (!isRecovering)
            {
                BuildPinEntry(builder);
            }
            else
            {
                BuildRecoveryForm(builder);
            }

            builder.CloseElement();
            builder.CloseElement();

            // Added after both divs are closed, so the style element is a sibling of the overlay
            // rather than a child of it.
            builder.AddMarkupContent(95, ModalStyles);
        }

        /// <summary>
        /// Emits the header with ActionName, six progress dots, an optional error line, a 3x4
        /// keypad and a cancel footer. Every keypad and footer button has tabindex -1, so Tab does
        /// not move focus off the overlay that handles the keys.
        /// </summary>
        private void BuildPinEntry(RenderTreeBuilder builder)
        {
            // Header
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "pin-modal-header");
            builder.AddMarkupContent(9, LockIconMarkup);
            builder.AddMarkupContent(10, "<h3>تأكيد الهوية</h3>\n                    ");
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "action-desc");
            builder.AddMarkupContent(13, "لإجراء: ");
            builder.OpenElement(14, "strong");
            builder.AddAttribute(15, "style", "color: var(--primary);");
            // AddContent escapes ActionName as text, so markup in the parameter is shown literally
            // rather than parsed.
            builder.AddContent(16, ActionName);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // PIN dots
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "pin-dots-container");
            // Always draws six dots and fills those whose index is below the PIN length. For
            // example, with enteredPin "47", dots 0 and 1 get "filled" and dots 2 to 5 stay empty.
            for (int i = 0; i < 6; i++)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "pin-dot " + (i < enteredPin.Length ? "filled" : ""));
                builder.CloseElement();
            }
            builder.CloseElement();

            // The error line appears only while errorMessage is non-empty. Typing or deleting a
            // digit clears the message, so it hides on the next keystroke.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "error-text");
                builder.AddContent(23, errorMessage);
                builder.CloseElement();
            }

            // Keypad
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "keypad-grid");
            for (int digit = 1; digit <= 9; digit++)
            {
                // Copied to a local inside the loop so each button's lambda captures its own digit
                // string rather than the changing loop variable.
                string num = digit.ToString();
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "class", "keypad-btn");
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppendDigit(num)));
                builder.AddAttribute(30, "tabindex", "-1");
                builder.AddContent(31, num);
                builder.CloseElement();
            }

            // The bottom row is recovery link, 0 and backspace, which fills the three-column grid
            // after the nine digit buttons.
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "keypad-btn text-btn");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRecovery));
            builder.AddAttribute(36, "tabindex", "-1");
            builder.AddMarkupContent(37, "نسيت الرمز؟");
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n                    ");

            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", "keypad-btn");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppendDigit("0")));
            builder.AddAttribute(43, "tabindex", "-1");
            builder.AddContent(44, "0");
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                    ");

            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "keypad-btn icon-btn");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteLastDigit));
            builder.AddAttribute(50, "tabindex", "-1");
            builder.AddMarkupContent(51, BackspaceIconMarkup);
            builder.CloseElement();
            builder.CloseElement();

            // Footer
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "pin-modal-footer");
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "class", "cancel-btn");
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(58, "tabindex", "-1");
            builder.AddMarkupContent(59, "إلغاء");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows the configured question, a bound answer input, an optional error, and buttons to
        /// verify or go back. Unlike the keypad buttons, these buttons keep their default tab
        /// order, because in this mode the overlay is not auto-focused.
        /// </summary>
        private void BuildRecoveryForm(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(60, RecoveryHeaderMarkup);

            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "recovery-form");

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "question-box");
            builder.AddMarkupContent(65, "<label class=\"question-label\">سؤال الأمان الخاص بك:</label>\n                        ");
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "question-text");
            // GetQuestionText runs on each render, so the question follows config once it has
            // loaded.
            builder.AddContent(68, GetQuestionText());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n\n                    ");

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "answer-box");
            builder.OpenElement(72, "input");
            builder.AddAttribute(73, "type", "text");
            builder.AddAttribute(74, "class", "recovery-input");
            builder.AddAttribute(75, "placeholder", "اكتب الإجابة هنا...");
            // Enter submits through HandleKeyUp. It uses keyup, while the overlay's onkeydown
            // handler returns early in recovery mode.
            builder.AddAttribute(76, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyUp));
            builder.AddAttribute(77, "value", BindConverter.FormatValue(recoveryAnswer));
            // Together with the value attribute above and SetUpdatesAttributeName, this is a
            // two-way binding that updates recoveryAnswer on every input event. As a result, an
            // Enter keyup already sees the full typed text.
            builder.AddAttribute(78, "oninput", EventCallback.Factory.CreateBinder(this, value => recoveryAnswer = value, recoveryAnswer));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "error-text");
                builder.AddContent(81, errorMessage);
                builder.CloseElement();
            }

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "recovery-actions");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "type", "button");
            builder.AddAttribute(86, "class", "verify-btn");
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerifyRecoveryAnswer));
            builder.AddMarkupContent(88, "تأكيد الإجابة");
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n                        ");
            builder.OpenElement(90, "button");
            builder.AddAttribute(91, "type", "button");
            builder.AddAttribute(92, "class", "back-btn");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRecovery));
            builder.AddMarkupContent(94, "رجوع للرمز");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Runs on every parameter update, not only when IsVisible turns true. So while the modal
        /// is shown, each parent re-render that sets parameters also clears any partly entered PIN
        /// or answer.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Settings are fetched only once. If settings are changed after the first display,
            // this instance keeps using the old hashes and question index.
            if (IsVisible && config == null)
            {
                config = await SettingsService.GetSettingsAsync();
            }

            if (IsVisible)
            {
                // Reset state when modal appears
                ResetState();
            }
        }

        /// <summary>
        /// Also returns the view to PIN mode. It is called on display, after each successful
        /// verification and on cancel.
        /// </summary>
        private void ResetState()
        {
            enteredPin = "";
            recoveryAnswer = "";
            errorMessage = "";
            hasError = false;
            isRecovering = false;
        }

        /// <summary>
        /// Ignores digits once six are entered. Reaching exactly six starts verification at once,
        /// so there is no submit button. For example, the sixth press with "12345" already entered
        /// makes "123456" and calls VerifyPin.
        /// </summary>
        private async Task AppendDigit(string digit)
        {
            if (enteredPin.Length < 6)
            {
                enteredPin += digit;
                errorMessage = "";

                // If config is still null, VerifyPin returns and leaves six digits in place.
                // Further digits are then ignored until one is deleted.
                if (enteredPin.Length == 6)
                {
                    await VerifyPin();
                }
            }
        }

        private void DeleteLastDigit()
        {
            if (enteredPin.Length > 0)
            {
                // Removes the last character only. On an empty PIN the guard above makes this a
                // no-op, so Substring never gets a negative length.
                enteredPin = enteredPin.Substring(0, enteredPin.Length - 1);
                errorMessage = "";
            }
        }

        /// <summary>
        /// Compares the six-digit entry against config.HashedPinCode through
        /// SecurityService.VerifyPin; this code never holds the stored PIN itself.
        /// </summary>
        private async Task VerifyPin()
        {
            if (config == null) return;

            if (SecurityService.VerifyPin(enteredPin, config.HashedPinCode))
            {
                // Success!
                errorMessage = "";
                // State is reset before OnVerified is awaited, so the parent's handler sees a
                // cleared modal, even if the parent hides it or shows it again.
                ResetState();
                await OnVerified.InvokeAsync();
            }
            else
            {
                // Failure
                hasError = true;
                errorMessage = "رمز PIN غير صحيح. حاول مرة أخرى.";
                // A wrong PIN empties all dots at once, so the user restarts from the first digit.
                enteredPin = "";

                // Trigger shake animation
                await Task.Delay(500);
                // The await above lets Blazor render the shake class first. After 500 ms this
                // re-render removes the class, so the next failure adds it again and the animation
                // replays.
                hasError = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Works in both directions and clears the PIN, the answer and the error. It does not touch
        /// hasError.
        /// </summary>
        private void ToggleRecovery()
        {
            isRecovering = !isRecovering;
            errorMessage = "";
            recoveryAnswer = "";
            enteredPin = "";
        }

        private string GetQuestionText()
        {
            // Index 0 and anything at or past the array length get the fallback text. For example,
            // index 3 returns SecurityQuestions[3], while 0 or 5 returns the fallback message.
            if (config == null || config.SecurityQuestionIndex < 1 || config.SecurityQuestionIndex >= SecurityQuestions.Length)
            {
                return "لم يتم إعداد سؤال الأمان.";
            }
            return SecurityQuestions[config.SecurityQuestionIndex];
        }

        /// <summary>
        /// Reached by the verify button and by Enter in the answer box. The answer is checked
        /// against config.HashedSecurityAnswer through SecurityService.VerifyAnswer, and success is
        /// reported through the same OnVerified callback as a correct PIN.
        /// </summary>
        private async Task VerifyRecoveryAnswer()
        {
            if (config == null) return;

            // A blank or whitespace-only answer gets a prompt message and never reaches the
            // service. It also does not shake the card.
            if (string.IsNullOrWhiteSpace(recoveryAnswer))
            {
                errorMessage = "الرجاء كتابة إجابة سؤال الأمان.";
                return;
            }

            if (SecurityService.VerifyAnswer(recoveryAnswer, config.HashedSecurityAnswer))
            {
                // Success!
                errorMessage = "";
                ResetState();
                await OnVerified.InvokeAsync();
            }
            else
            {
                // Failure
                hasError = true;
                // Unlike a PIN failure, the typed answer is kept, so the user can correct it
                // rather than retype it.
                errorMessage = "الإجابة غير صحيحة. يرجى المحاولة مرة أخرى.";

                // Trigger shake animation
                await Task.Delay(500);
                hasError = false;
                StateHasChanged();
            }
        }

        private async Task HandleKeyUp(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                await VerifyRecoveryAnswer();
            }
        }

        /// <summary>
        /// Runs after every render, not just the first, and puts focus back on the overlay so
        /// keyboard PIN entry keeps working after clicks. It is skipped in recovery mode so focus
        /// stays in the answer input.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (IsVisible && !isRecovering)
            {
                try
                {
                    // The try/catch swallows any error from the focus call, so a failed focus
                    // never breaks rendering.
                    await modalContainer.FocusAsync();
                }
                catch
                {
                    // Ignore focus exceptions
                }
            }
        }

        private async Task HandleKeyDown(KeyboardEventArgs e)
        {
            // In recovery mode, keys typed in the answer input bubble up to the overlay. This
            // return keeps them out of the PIN and stops Escape from cancelling.
            if (isRecovering) return;

            // Accepts only single-character keys from '0' to '9'. Named keys such as "Enter" or
            // "Tab" are longer than one character and fall through to the checks below.
            if (e.Key.Length == 1 && e.Key[0] >= '0' && e.Key[0] <= '9')
            {
                await AppendDigit(e.Key);
            }
            else if (e.Key == "Backspace")
            {
                DeleteLastDigit();
            }
            else if (e.Key == "Escape")
            {
                await Cancel();
            }
        }

        /// <summary>
        /// Clears all input before notifying the parent. Both the cancel button and Escape come
        /// here, so dismissing the modal never leaves a partial PIN behind for its next display.
        /// </summary>
        private async Task Cancel()
        {
            ResetState();
            await OnCancel.InvokeAsync();
        }
    }
}
