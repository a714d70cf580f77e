/*
 * Drives ProgressFrames, which validates JSON progress frames for one session against an expected
 * file count, through a valid run and through each way a frame can break the protocol. Parse takes
 * one frame at a time, Terminal turns true on the "extracted" frame, and Finish throws
 * PIPE_INCOMPLETE unless such a frame arrived.
 */
using System;
using Xunit;

public class ProgressFramesTests
{
    private const string Session = "0f8fad5b-d9cb-469f-a165-70867728950e";

    /// <summary>
    /// Builds one frame by plain concatenation with schema_version 1; the session defaults to the
    /// one the tracker is created with.
    /// </summary>
    private static string Frame(long seq, string phase, long done, long total, string session = Session)
    {
        return "{\"schema_version\":1,\"session_id\":\"" + session + "\",\"seq\":" + seq + ",\"phase\":\"" + phase + "\",\"completed_files\":" + done + ",\"total_files\":" + total + "}";
    }

    private static void Rejects(string code, ProgressFrames frames, Action<ProgressFrames> step)
    {
        Assert.Equal(code, Assert.Throws<Failure>(() => step(frames)).Code);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(-1)]
    public void AcceptsAWholeRun(long expected)
    {
        var frames = new ProgressFrames(Session, expected);
        frames.Parse(Frame(1, "extracting", 0, 3));
        frames.Parse(Frame(2, "extracting", 2, 3));
        Assert.Equal(3, frames.Total);
        Assert.False(frames.Terminal);
        frames.Parse(Frame(3, "extracted", 3, 3));
        Assert.True(frames.Terminal);
        Assert.Equal(3, frames.Completed);
        frames.Finish();
    }

    [Fact]
    public void RejectsFramesThatBreakTheProtocol()
    {
        // started() yields a tracker that has taken seq 1 and 2 at 2 of 3 files, so each case
        // below tests only the next frame.
        Func<ProgressFrames> started = () => { var frames = new ProgressFrames(Session, 3); frames.Parse(Frame(1, "extracting", 0, 3)); frames.Parse(Frame(2, "extracting", 2, 3)); return frames; };
        Rejects("PIPE_FRAME", new ProgressFrames(Session, 3), f => f.Parse(Frame(1, "extracting", 0, 3, Guid.NewGuid().ToString())));
        Rejects("PIPE_FRAME", new ProgressFrames(Session, 3), f => f.Parse(Frame(1, "extracted", 3, 3)));
        // Rejected in turn: skipped seq, repeated seq, completed dropping from 2 to 1, completed
        // above total, total changing from 3 to 4, and extracted with only 2 of 3 done.
        Rejects("PIPE_FRAME", started(), f => f.Parse(Frame(4, "extracting", 2, 3)));
        Rejects("PIPE_FRAME", started(), f => f.Parse(Frame(2, "extracting", 2, 3)));
        Rejects("PIPE_FRAME", started(), f => f.Parse(Frame(3, "extracting", 1, 3)));
        Rejects("PIPE_FRAME", started(), f => f.Parse(Frame(3, "extracting", 4, 3)));
        Rejects("PIPE_FRAME", started(), f => f.Parse(Frame(3, "extracting", 2, 4)));
        Rejects("PIPE_FRAME", started(), f => f.Parse(Frame(3, "extracted", 2, 3)));
        Rejects("PIPE_INCOMPLETE", started(), f => f.Finish());
        var finished = started();
        finished.Parse(Frame(3, "extracted", 3, 3));
        Rejects("PIPE_FRAME", finished, f => f.Parse(Frame(4, "extracted", 3, 3)));
    }

    [Fact]
    public void KeepsRejectingOnceRejected()
    {
        // One malformed frame leaves the tracker failed: a valid first frame after it and Finish
        // both still throw.
        var frames = new ProgressFrames(Session, 2);
        Rejects("PIPE_FRAME", frames, f => f.Parse(Frame(1, "extracting", 0, 2) + "x"));
        Rejects("PIPE_FRAME", frames, f => f.Parse(Frame(1, "extracting", 0, 2)));
        Rejects("PIPE_INCOMPLETE", frames, f => f.Finish());
    }
}
