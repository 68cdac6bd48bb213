/*
 * Supports dragging the launcher window and coalescing sync requests. LauncherDrag expects Begin,
 * then Move for each cursor event, then Finish or Cancel, and Finish reports a click only if the
 * cursor never crossed the threshold. LauncherSyncQueue keeps at most one synchronize callback
 * posted until Stop is called.
 */
using System;
using System.Drawing;

namespace Elreza.ShopPC {
    internal sealed class LauncherDrag {
        Point start;
        Point origin;
        Size threshold;
        public LauncherDrag() {}
        public bool Active { get; private set; }
        public bool Moved { get; private set; }
        public void Begin(Point cursor, Point location, Size dragSize) {
            start = cursor;
            origin = location;
            threshold = dragSize;
            Active = true;
            Moved = false;
        }
        public Point Move(Point cursor) {
            if (!Active) return origin;
            int dx = cursor.X - start.X, dy = cursor.Y - start.Y;
            // Each axis uses half the drag size, at least 1, so a 4x4 size triggers at a 2-pixel
            // shift. Once set, Moved stays true until Begin or Cancel.
            if (Math.Abs(dx) >= Math.Max(1, threshold.Width / 2) || Math.Abs(dy) >= Math.Max(1, threshold.Height / 2)) Moved = true;
            return Moved ? new Point(origin.X + dx, origin.Y + dy) : origin;
        }
        public bool Finish() { bool click = Active && !Moved; Cancel(); return click; }
        public void Cancel() { Active = false; Moved = false; }
    }

    /// <summary>Coalesces high-frequency window events while ensuring a final synchronization.</summary>
    internal sealed class LauncherSyncQueue {
        readonly Action<Action> post;
        readonly Action synchronize;
        bool pending, stopped;
        public LauncherSyncQueue(Action<Action> queue, Action sync) { post = queue; synchronize = sync; }
        public void Request() {
            if (stopped || pending) return;
            pending = true;
            // pending clears before synchronize runs, so a request made during it posts again. A
            // failed post resets pending so a later request can retry.
            try { post(() => { pending = false; if (!stopped) synchronize(); }); }
            catch (InvalidOperationException) { pending = false; }
        }
        public void Stop() { stopped = true; }
    }
}
