/*
 * Pins down the core's pure rules with concrete numbers: build matching by version and hash, HUD
 * grid fitting, party panel rows, bounded trace text, camera follow and framing, and party
 * notices. Each check calls a static helper or one small object directly, so a change to a rule's
 * arithmetic shows up here as a changed expected value.
 */
using System;
using Cyrorix.Silksong.Core;
using Xunit;

namespace Cyrorix.Silksong.Tests;

public class CoreRulesTests
{
    [Fact]
    public void ReviewedBuildsRefuseAnUnknownVersionOrAWrongHash()
    {
        // The exception keeps the detected version. SupportedVersions is a single string, and the
        // message must contain it.
        var unknown = Assert.Throws<UnsupportedGameBuildException>(() => ReviewedBuilds.Select("0.0.1", new string('0', 64)));
        Assert.Equal("0.0.1", unknown.DetectedVersion);
        Assert.Contains(ReviewedBuilds.SupportedVersions, unknown.Message);
        // The one supported version with a hash that is not the reviewed one.
        Assert.Throws<UnsupportedGameBuildException>(() => ReviewedBuilds.Select(ReviewedBuilds.SupportedVersions, new string('f', 64)));
        Assert.False(ReviewedBuilds.Equivalent("1.2.3", new string('0', 64), new string('0', 64), new string('0', 64), out _));
        Assert.False(ReviewedBuilds.Equivalent(" ", new string('0', 64), new string('0', 64), new string('0', 64), out _));
    }

    [Fact]
    public void HudLayoutCentresAShortLastRowAndRefusesInvalidScreens()
    {
        // Six items fill a 4 by 2 grid, leaving two for the last row. That row is centred, so item
        // 4 sits 252 to the right of item 0, and item 5 lies one row, 130, below Top.
        HudLayout layout = HudLayout.Fit(1920, 1080, 6, 1, 0);
        Assert.Equal(4, layout.Columns);
        Assert.Equal(2, layout.Rows);
        Assert.Equal(252, layout.X(4) - layout.X(0), 6);
        Assert.Equal(layout.Top + 130, layout.Y(5), 6);
        HudLayout bottom = HudLayout.Fit(1920, 1080, 2, 1, 1);
        Assert.True(bottom.Top > layout.Top);
        Assert.Equal(0, HudLayout.Fit(double.NaN, 1080, 3, 1, 0).Scale);
        Assert.Equal(0, HudLayout.Fit(1920, 1080, 0, 1, 0).Scale);
        Assert.Equal(92, HudLayout.CenteredRow(3, 20, 12), 6);
    }

    [Fact]
    public void PanelRowsStayInsideTheSidebarAndTextIsBounded()
    {
        // Player rows exist for indices 0 to 7. Index 8 returns a default MenuBounds instead of
        // throwing, and the remote play row sits below the last player row, at 798.
        Assert.Equal(556, PartyPanelLayout.Player(7).Y, 6);
        Assert.Equal(default(MenuBounds), PartyPanelLayout.Player(8));
        Assert.Equal(798, PartyPanelLayout.RemotePlay.Y, 6);
        // Bounded turns the newline into a space and cuts at 4 characters. A cut that would split
        // the surrogate pair drops the whole pair.
        Assert.Equal("ab c", TraceBuffer.Bounded("ab\ncd", 4));
        Assert.Equal("a", TraceBuffer.Bounded("a\uD83D\uDE00", 2));
    }

    [Fact]
    public void CameraFramingFollowsAtACappedSpeedAndKeepsTheViewInTheRoom()
    {
        // Follow moves at most speed times delta toward the target: from 0, 20 × 0.05 gives 1. A
        // speed of 0 leaves 3 where it is.
        Assert.Equal(1.0, CameraFrameRules.Follow(0, 10, 0.05, 20), 9);
        Assert.Equal(3.0, CameraFrameRules.Follow(3, 10, 0.05, 0), 9);
        Assert.Equal(CameraFrameMode.Yield, CameraFrameRules.Mode(true, 1, true, true, false, true, 0.02));
        Assert.Equal(CameraFrameMode.Hold, CameraFrameRules.Mode(true, 2, false, true, false, true, 0.02, retainSameRoom: true));
        Assert.Equal(CameraFrameMode.Track, CameraFrameRules.Mode(true, 2, true, true, false, true, 0.02));
        Assert.Equal(1.7, CameraFrameRules.Setting(double.NaN, 1.7, 1, 2.2), 9);
        var box = new CameraBox(0, 4, 0, 2);
        Assert.Equal(1.675, CameraFramingGeometry.Required(box, 1, 1, 2), 9);
        Assert.Equal(7, CameraFramingGeometry.RoomCap(new CameraBox(0, 30, 0, 14), 5, 1.7, 2), 9);
        Assert.Equal(10, CameraFramingGeometry.AxisTarget(10, 8, 12, 5, 0, 20, 99), 9);
        Assert.Equal(99, CameraFramingGeometry.AxisTarget(10, 8, 12, 5, 0, 8, 99), 9);
    }

    [Fact]
    public void PartyNoticesAnnounceJoinsThenConnectionChanges()
    {
        // On slot 2, the third flag turning true gives Joined. Losing and regaining the fourth
        // flag gives Disconnected, then Reconnected. Clearing the second flag gives Left.
        var notices = new PartyNotices();
        notices.Observe(2, true, false, true);
        notices.Observe(2, true, true, true);
        notices.Advance(0.01, true);
        Assert.Equal(PartyNoticeKind.Joined, notices.Current.Kind);
        notices.Observe(2, true, true, false);
        notices.Advance(0.01, true);
        Assert.Equal(PartyNoticeKind.Disconnected, notices.Current.Kind);
        notices.Observe(2, true, true, true);
        notices.Advance(0.01, true);
        Assert.Equal(PartyNoticeKind.Reconnected, notices.Current.Kind);
        notices.Observe(2, false, false, false);
        notices.Advance(0.01, true);
        Assert.Equal(PartyNoticeKind.Left, notices.Current.Kind);
        // Slot 0 gets no Joined notice.
        notices.Observe(0, true, true, true);
        // Twenty steps of 0.25 advance five seconds, after which no notice is active.
        for (int i = 0; i < 20; i++) notices.Advance(0.25, true);
        Assert.False(notices.Active);
    }
}
