/*
 * Wraps native input queries: the cursor position comes back as two ints that stay zero when the
 * call fails, and a key's async state is reduced to a pressed flag.
 */
using ObteRo.Services.EPSAutoModeling.Preview;

namespace ObteRo.Services.Preview;

internal sealed class NativeInput
{
    private const int KEY_DOWN_MASK = 0x8000;

    public bool TryGetCursorPos(out int x, out int y)
    {
        x = 0;
        y = 0;

        if (!NativeMethods.GetCursorPos(out var point))
        {
            return false;
        }

        x = point.X;
        y = point.Y;
        return true;
    }

    public bool IsKeyDown(int vKey)
    {
        // Only the high bit 0x8000 of the returned state is tested; it is set while the key is
        // held down.
        return (NativeMethods.GetAsyncKeyState(vKey) & KEY_DOWN_MASK) != 0;
    }
}
