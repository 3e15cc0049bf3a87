/*
 * Shows the installer's questions either as a native Win32 task dialog or as numbered console
 * prompts, and reports the pressed button, the chosen radio and the checkbox state as an Answer.
 * The public entry points Ask, Pick, Info and Confirm all go through Show. Show tries ShowNative
 * first unless UseConsole is set. A missing DLL, a missing entry point or an SEH fault sets
 * UseConsole for the rest of the run and answers on the console instead. Both paths report Choice
 * Ids rather than positions, with a Button of 0 meaning closed or cancelled.
 */
using System.Runtime.InteropServices;

namespace EvdeNia.Setup;

/// <summary>
/// Hộp thoại của bộ cài: Win32 TaskDialogIndirect (WIN32 thuần, KHÔNG WinForms, nên bộ
/// cài vẫn là một file nhỏ); không gọi được thì chuyển sang hỏi trên console.
/// </summary>
static partial class Dialogs
{
    /// <summary>
    /// ButOk is both the Choice Id of the single button in Pick and Confirm and the value that the
    /// built-in IDOK maps back to. Confirm therefore compares against it whichever path answered.
    /// </summary>
    const int ButOk = 1;

    // ------------------------------------------------------------------ API
    public static bool UseConsole { get; set; }

    /// <summary>
    /// Hỏi. Trả <c>nút được chọn</c>; <c>0</c> = đóng/hủy.
    /// </summary>
    public static int Ask(string instruction, string? content,
                                 IReadOnlyList<Choice> choices, Icon icon = Icon.None,
                                 string? footer = null)
        => Show(instruction, content, choices, [], null!, icon, footer,
                commandLinks: true, cancel: true).Button;

    /// <summary>
    /// Chọn 1 radio (<c>Radio.Id</c>) + nút OK + hộp kiểm tick chọn. Trả
    /// <c>(Button, Radio, Verified)</c>.
    /// </summary>
    public static Answer Pick(string instruction, string? content,
                                     IReadOnlyList<Choice> radios, string? verification,
                                     string okText, Icon icon = Icon.None,
                                     string? footer = null, int defaultRadio = 0)
        => Show(instruction, content,
                [new Choice(ButOk, okText)], radios, verification, icon, footer,
                commandLinks: false, cancel: true, defaultRadio: defaultRadio);

    /// <summary>Thông báo 1 nút.</summary>
    public static void Info(string instruction, string? content = null,
                                   Icon icon = Icon.Information)
        => Show(instruction, content, [], [], null!, icon, null,
                commandLinks: false, cancel: false);

    /// <summary>Đồng ý / Hủy, trả đồng ý.</summary>
    public static bool Confirm(string instruction, string content,
                                      string okText, Icon icon = Icon.Warning)
        => Show(instruction, content, [new Choice(ButOk, okText)], [], null!,
                icon, null, commandLinks: false, cancel: true).Button == ButOk;

    // --------------------------------------------------------------- call
    static Answer Show(string instruction, string? content,
                              IReadOnlyList<Choice> buttons, IReadOnlyList<Choice> radios,
                              string? verification, Icon icon, string? footer,
                              bool commandLinks, bool cancel, int defaultRadio = 0)
    {
        // Once the flag has been set by a failed native call, later dialogs skip the native
        // attempt entirely.
        if (!UseConsole)
        {
            try
            {
                return ShowNative(instruction, content, buttons, radios,
                                  verification, icon, footer, commandLinks, cancel,
                                  defaultRadio);
            }
            catch (Exception e) when (e is DllNotFoundException
                                      or EntryPointNotFoundException
                                      or SEHException)
            {
                // Only these loading and fault exceptions switch to the console. Any other
                // exception from ShowNative reaches the caller.
                UseConsole = true;
            }
        }
        return ShowConsole(instruction, content, buttons, radios, verification, cancel,
                           defaultRadio);
    }

    /// <summary>
    /// Asks for the radio first, then the checkbox, then the button. Cancelling at the radio prompt
    /// returns (0, 0, false) at once, before the other prompts.
    /// </summary>
    static Answer ShowConsole(string instruction, string? content,
                                     IReadOnlyList<Choice> buttons, IReadOnlyList<Choice> radios,
                                     string? verification, bool cancel, int defaultRadio)
    {
        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine(instruction);
        Console.ResetColor();
        if (content is not null) Console.WriteLine(content);
        var radio = 0;
        if (radios.Count > 0)
        {
            for (var i = 0; i < radios.Count; i++)
                Console.WriteLine(
                    $"  {i + 1}. {radios[i].Text}{(radios[i].Note is null ? "" : " – " + radios[i].Note)}{(i == defaultRadio ? " (mặc định)" : "")}");
            // The shown default is one-based, so defaultRadio 0 with 3 radios prompts "[1]". Enter
            // gives 1, which yields radios[0].Id.
            var pick = Read($"Chọn 1 – {radios.Count}", defaultRadio + 1, radios.Count);
            if (pick == 0) return new(0, 0, false);                  // 0 = hủy
            radio = radios[pick - 1].Id;
        }
        // The fallback is 2 ("no"), so Enter, end of input or 0 all leave the box unticked. Only a
        // typed 1 ticks it.
        var ticked = verification is not null && Read(verification + " (1 = có, 2 = không)", 2, 2) == 1;
        if (buttons.Count <= 1)
        {
            // This covers Confirm and Pick: with one button and cancel allowed, the answer 0
            // cancels but still returns the radio and tick already chosen.
            if (buttons.Count == 1 && cancel && Read(buttons[0].Text + "? (1 = đồng ý, 0 = hủy)", 1, 1) != 1)
                return new(0, radio, ticked);
            // With no buttons (Info), nothing is asked and ButOk is returned, as if the lone OK
            // had been pressed.
            return new(buttons.Count == 1 ? buttons[0].Id : ButOk, radio, ticked);
        }
        for (var i = 0; i < buttons.Count; i++)
            Console.WriteLine(
                $"  {i + 1}. {buttons[i].Text}{(buttons[i].Note is null ? "" : " – " + buttons[i].Note)}");
        // Read accepts 0 even when cancel is false, and 0 then maps to Button 0.
        var pickb = Read($"Chọn 1 – {buttons.Count}{(cancel ? ", 0 = thoát" : "")}", 1, buttons.Count);
        return new(pickb == 0 ? 0 : buttons[pickb - 1].Id, radio, ticked);
    }

    /// <summary>
    /// Đọc số 0…max; Enter thì lấy <paramref name="fallback"/>. Console.ReadLine trả
    /// null (hết stdin) thì cũng lấy <paramref name="fallback"/>, không hỏi lại mãi.
    /// </summary>
    static int Read(string prompt, int fallback, int max)
    {
        // Loops until a valid answer arrives. Text that does not parse, or a number outside 0…max,
        // prompts again. A null or blank line returns the fallback.
        while (true)
        {
            Console.Write($"{prompt} [{fallback}]: ");
            var text = Console.ReadLine();
            if (text is null) return fallback;                      // stdin hết
            if (text.Trim().Length == 0) return fallback;
            if (int.TryParse(text.Trim(), out var value) && value >= 0 && value <= max)
                return value;
        }
    }

    // ---------------------------------------------- bộ chuyển TaskDialog
    public enum Icon
    {
        /// <summary>
        /// These values are cast straight into Config.MainIcon. None (0) leaves the dialog without
        /// a main icon.
        /// </summary>
        None = 0,
        Warning = unchecked((int)0xFFFF),
        Error = unchecked((int)0xFFFE),
        Information = unchecked((int)0xFFFD),
        Shield = unchecked((int)0xFFFC),
    }

    /// <summary>
    /// The window handle becomes the dialog's owner. A zero handle leaves the dialog unowned.
    /// </summary>
    [LibraryImport("kernel32.dll")]
    private static partial nint GetConsoleWindow();

    /// <summary>
    /// Pack = 1 lays the fields out with no padding. This layout must match what TaskDialogIndirect
    /// reads through the Buttons and Radios pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Button
    {
        public int Id;
        public nint Text;                                           // UTF-16
    }

    /// <summary>TASKDIALOGCONFIG.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Config
    {
        /// <summary>
        /// Set from sizeof(Config), so the field order and packing of the struct decide the size
        /// that is passed.
        /// </summary>
        public uint Size;                                           // byte
        public nint Parent;
        public nint Instance;
        public int Flags;
        public int CommonButtons;
        public nint WindowTitle;
        public nint MainIcon;
        public nint MainInstruction;
        public nint Content;
        public uint ButtonCount;
        public unsafe Button* Buttons;
        public int DefaultButton;
        public uint RadioCount;
        public unsafe Button* Radios;
        public int DefaultRadio;
        public nint VerificationText;
        public nint ExpandedInformation;
        public nint ExpandedControlText, CollapsedControlText;
        public nint FooterIcon, Footer;
        public nint Callback, CallbackData;
        public uint Width;
    }

    /// <summary>
    /// Collects every unmanaged string that Str allocates, so that ShowNative's finally block can
    /// free them all.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    struct NativeStrings
    {
        public List<nint> strings;
    }

    /// <summary>
    /// Writes the pressed native button id, the selected radio id and the checkbox state into the
    /// three out pointers. If comctl32 lacks this export, the call throws
    /// EntryPointNotFoundException, which Show catches.
    /// </summary>
    [LibraryImport("comctl32.dll", EntryPoint = "TaskDialogIndirect")]
    private static unsafe partial int TaskDialogIndirect(
        Config* config, int* button, int* radio, int* verification);

    /// <summary>
    /// A null text allocates nothing and yields a null pointer, so the dialog leaves that part out.
    /// Every non-null copy is recorded so that it can be freed later.
    /// </summary>
    static nint Str(string? text, ref NativeStrings state)
    {
        if (text is null) return 0;
        var ptr = Marshal.StringToHGlobalUni(text);
        state.strings.Add(ptr);
        return ptr;
    }

    const int TDF_ALLOW_DIALOG_CANCELLATION = 0x0008, TDF_USE_COMMAND_LINKS = 0x0010;
    const int TDCBF_OK_BUTTON = 0x0001, TDCBF_CANCEL_BUTTON = 0x0008;

    /// <summary>
    /// Native ids of the own buttons start here, so none of them can be taken for IDOK (1) or
    /// IDCANCEL (2) while the Choice Ids are 1–4; the answer maps them back to the Choice Ids.
    /// </summary>
    const int FirstButtonId = 100;

    /// <summary>
    /// Converts the choices to native arrays, pins them for the duration of the call, fills Config
    /// and then maps the native ids back to Choice Ids.
    /// </summary>
    static unsafe Answer ShowNative(string instruction, string? content,
                                    IReadOnlyList<Choice> buttons, IReadOnlyList<Choice> radios,
                                    string? verification, Icon icon, string? footer,
                                    bool commandLinks, bool cancel, int defaultRadio)
    {
        // The list is created before the try block, so strings allocated by a lambda that throws
        // partway through are still freed.
        var state = new NativeStrings { strings = [] };
        try
        {
            // A command link shows its note as a second line; a radio shows it as the console does.
            var nativeButtons = buttons.Select((b, i) => new Button
            {
                Id = FirstButtonId + i,
                Text = Str(b.Note is null || !commandLinks ? b.Text : b.Text + "\n" + b.Note, ref state),
            }).ToArray();
            // Radios keep their Choice Ids as native ids. The radio id returned by the dialog is
            // therefore already the Choice Id and needs no mapping back.
            var nativeRadios = radios.Select(r => new Button
            {
                Id = r.Id,
                Text = Str(r.Note is null ? r.Text : r.Text + " – " + r.Note, ref state),
            }).ToArray();
            // Pinning stops the garbage collector from moving the arrays while native code reads
            // them. An empty array pins to a null pointer, which pairs with a count of 0.
            fixed (Button* buttonArray = nativeButtons)
            fixed (Button* radioArray = nativeRadios)
            {
                // With no own buttons (Info), the built-in OK is added, and cancel adds the
                // built-in Cancel. The default radio is turned from an index into an Id. For
                // example, index 1 over radios with Ids 3 and 4 gives 4, and an out-of-range index
                // gives 0.
                var config = new Config
                {
                    Size = (uint)sizeof(Config),
                    Parent = GetConsoleWindow(),
                    Flags = (commandLinks ? TDF_USE_COMMAND_LINKS : 0) | (cancel ? TDF_ALLOW_DIALOG_CANCELLATION : 0),
                    CommonButtons = (buttons.Count == 0 ? TDCBF_OK_BUTTON : 0) | (cancel ? TDCBF_CANCEL_BUTTON : 0),
                    MainIcon = (nint)icon,
                    MainInstruction = Str(instruction, ref state),
                    Content = Str(content, ref state),
                    ButtonCount = (uint)nativeButtons.Length,
                    Buttons = buttonArray,
                    RadioCount = (uint)nativeRadios.Length,
                    Radios = radioArray,
                    DefaultRadio = defaultRadio >= 0 && defaultRadio < radios.Count ? radios[defaultRadio].Id : 0,
                    VerificationText = Str(verification, ref state),
                    Footer = Str(footer, ref state),
                };
                int button, radio, verified;
                // A failure HRESULT is thrown as an exception, so the out values are only read
                // after the call succeeds.
                Marshal.ThrowExceptionForHR(TaskDialogIndirect(&config, &button, &radio, &verified));
                // IDCANCEL, or the dialog closed, gives 0; IDOK only comes from the lone OK button.
                var index = button - FirstButtonId;
                // Native id 100 + i maps to buttons[i].Id, so Ask with Choice(1, …) returns 1 for
                // native 100. The built-in OK (1) maps to ButOk, and Cancel (2) or any other id
                // maps to 0.
                return new(index >= 0 && index < buttons.Count ? buttons[index].Id : button == ButOk ? ButOk : 0,
                           radio, verified != 0);
            }
        }
        finally
        {
            // Runs on success and on exceptions alike, so no string copy outlives the call.
            foreach (var ptr in state.strings) Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// The Id is what the caller gets back as Button or Radio. A Note is appended after " – ", or
    /// on a second line for command links.
    /// </summary>
    public sealed record Choice(int Id, string Text, string? Note = null);

    /// <summary>Kết quả hộp thoại: nút, radio được chọn và hộp kiểm.</summary>
    public readonly record struct Answer(int Button, int Radio, bool Verified)
    {
        /// <summary>Người dùng đóng/hủy hộp thoại.</summary>
        public bool Cancelled => Button == 0;
    }
}
