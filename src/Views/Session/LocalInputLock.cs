using System;
using System.Runtime.InteropServices;

namespace RenvoNex.Views.Session;

/// <summary>
/// Local input lock for a session whose grant has Lock: low-level keyboard and mouse hooks drop
/// every event that was not injected, so this PC's own keyboard and mouse do nothing while the
/// viewer's input (SendInput) still passes. Ctrl+Alt+Del is handled by Windows before any hook.
/// Create it on the UI thread: the hooks are called through that thread's message loop.
/// </summary>
public sealed class LocalInputLock : IDisposable
{
    /// <summary>
    /// WH_KEYBOARD_LL and WH_MOUSE_LL: hooks that see input before it reaches any window.
    /// </summary>
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    /// <summary>
    /// LLKHF_INJECTED and LLMHF_INJECTED: the event came from SendInput.
    /// </summary>
    private const int LlkhfInjected = 0x10;
    private const int LlmhfInjected = 0x01;
    /// <summary>
    /// Offset of flags in KBDLLHOOKSTRUCT (after vkCode, scanCode) and in MSLLHOOKSTRUCT (after
    /// pt, mouseData).
    /// </summary>
    private const int KeyboardFlagsOffset = 8;
    private const int MouseFlagsOffset = 12;

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    // The delegates are kept in fields so they are not collected while Windows still calls them.
    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private IntPtr _keyboardHook;
    private IntPtr _mouseHook;

    public LocalInputLock()
    {
        _keyboardProc = (n, w, l) => Filter(_keyboardHook, n, w, l, KeyboardFlagsOffset, LlkhfInjected);
        _mouseProc = (n, w, l) => Filter(_mouseHook, n, w, l, MouseFlagsOffset, LlmhfInjected);
        var module = GetModuleHandle(null);
        _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
    }

    private static IntPtr Filter(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam, int flagsOffset, int injected)
    {
        // A non-zero result swallows the event; HC_ACTION is 0.
        if (nCode == 0 && (Marshal.ReadInt32(lParam, flagsOffset) & injected) == 0)
            return new IntPtr(1);
        return CallNextHookEx(hook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        if (_keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = _mouseHook = IntPtr.Zero;
    }
}
