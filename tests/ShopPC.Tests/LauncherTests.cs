/*
 * Checks where the tray launcher icon sits and how it moves: the default corner spot, clamping so
 * that 30 of the icon's 100 pixels stay on the nearest screen, the saved position file, the choice
 * between click and drag, and the coalescing of sync requests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace Elreza.ShopPC.Tests
{
    public class LauncherTests
    {
        private static readonly Size Icon = new Size(100, 100);
        private static readonly Rectangle[] Screen = { new Rectangle(0, 0, 1920, 1040) };

        [Fact]
        public void LauncherStaysAtLeastThirtyPercentOnTheNearestScreen()
        {
            // A 24-pixel margin from the bottom-left corner: 1040 - 100 - 24 = 916.
            Assert.Equal(new Point(24, 916), LauncherPlacement.Default(Icon, Screen[0]));
            Assert.Equal(new Point(10, 0), LauncherPlacement.Default(Icon, new Rectangle(0, 0, 110, 90)));
            // At least 30 pixels must stay visible: 0 - (100 - 30) = -70, while the other axis is
            // left alone.
            Assert.Equal(new Point(-70, 500), LauncherPlacement.Constrain(new Point(-500, 500), Icon, Screen));
            Assert.Equal(new Point(1890, 1010), LauncherPlacement.Constrain(new Point(5000, 5000), Icon, Screen));
            Rectangle[] two = { Screen[0], new Rectangle(1920, 0, 1280, 1024) };
            // 3300 lies on the second screen, whose right edge is 3200, so x becomes 3200 - 30 =
            // 3170.
            Assert.Equal(new Point(3170, 100), LauncherPlacement.Constrain(new Point(3300, 100), Icon, two));
            Assert.Equal(Point.Empty, LauncherPlacement.Constrain(new Point(300, 300), Icon, new[] { Rectangle.Empty }));
            Assert.Equal(Point.Empty, LauncherPlacement.Constrain(new Point(300, 300), Icon, new Rectangle[0]));
        }

        [Fact]
        public void SavedPositionIsLoadedBackAndABadFileGivesTheDefault()
        {
            string file = Path.GetTempFileName();
            LauncherPlacement.Save(file, new Point(300, -20));
            Assert.Equal(new Point(300, -20), LauncherPlacement.Load(file, Icon, Screen));
            // A valid pair padded to 81 characters, a semicolon separator and a missing file all
            // fall back to the default.
            File.WriteAllText(file, "300,200" + new string(' ', 74));
            Assert.Equal(new Point(24, 916), LauncherPlacement.Load(file, Icon, Screen));
            File.WriteAllText(file, "300;200");
            Assert.Equal(new Point(24, 916), LauncherPlacement.Load(file, Icon, Screen));
            Assert.Equal(new Point(24, 916), LauncherPlacement.Load(file + ".missing", Icon, Screen));
        }

        [Fact]
        public void DragMovesOnlyPastHalfTheDragSizeAndOtherwiseClicks()
        {
            LauncherDrag drag = new LauncherDrag();
            drag.Begin(new Point(100, 100), new Point(10, 10), new Size(4, 4));
            Assert.Equal(new Point(10, 10), drag.Move(new Point(101, 100)));
            Assert.True(drag.Finish());
            drag.Begin(new Point(100, 100), new Point(10, 10), new Size(4, 4));
            Assert.Equal(new Point(12, 10), drag.Move(new Point(102, 100)));
            // Once the move passes 2 pixels, the icon follows the cursor even when it comes back
            // under that threshold, and Finish reports no click.
            Assert.Equal(new Point(11, 10), drag.Move(new Point(101, 100)));
            Assert.False(drag.Finish());
            drag.Begin(new Point(100, 100), new Point(10, 10), new Size(4, 4));
            drag.Cancel();
            Assert.False(drag.Active);
            Assert.False(drag.Finish());
        }

        [Fact]
        public void SyncRequestsCoalesceUntilRunAndStopEndsThem()
        {
            List<Action> queued = new List<Action>();
            int synced = 0;
            bool failing = true;
            // The first Request hits a throwing scheduler and is not left pending, so the next
            // Request schedules again and the third joins it.
            LauncherSyncQueue queue = new LauncherSyncQueue(delegate (Action action) { if (failing) throw new InvalidOperationException(); queued.Add(action); }, delegate { synced++; });
            queue.Request();
            failing = false;
            queue.Request();
            queue.Request();
            Assert.Single(queued);
            queued[0]();
            queue.Request();
            Assert.Equal(1, synced);
            Assert.Equal(2, queued.Count);
            // After Stop, an action that is already queued no longer syncs, and Request schedules
            // nothing.
            queue.Stop();
            queued[1]();
            queue.Request();
            Assert.Equal(1, synced);
            Assert.Equal(2, queued.Count);
        }
    }
}
