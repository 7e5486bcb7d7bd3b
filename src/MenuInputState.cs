/*
 * Tracks whether the panel is open and whether input is still blocked. Blocking outlives Open
 * until a frame after closing in which nothing is held.
 */
namespace AstralSkies {
internal sealed class MenuInputState {
    private int openedAt = -1, releaseAfter;
    public bool Open { get; private set; }
    public bool Blocked { get; private set; }

    public void Show(int frame = -1) { Open = Blocked = true; openedAt = frame; }
    public bool CloseKey(int frame) { if (!Open || frame == openedAt) return false; Close(frame); return true; }
    public void Close(int frame) {
        if (!Open) return; Open = false; releaseAfter = frame + 1;
    }
    /// <summary>
    /// Example: closing at frame 100 sets releaseAfter to 101, so blocking ends at frame 102 at the
    /// earliest, and later if input is still held.
    /// </summary>
    public void Tick(int frame, bool held) { if (!Open && Blocked && frame > releaseAfter && !held) Blocked = false; }
    public void Reset() { Open = Blocked = false; }
}
}
