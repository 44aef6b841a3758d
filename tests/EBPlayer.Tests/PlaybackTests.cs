/*
 * Builds raw event bodies for three encodings from hand-packed words, feeds them to an EventBase
 * and checks the decoded image, event list and current time. The word helpers pack fields at fixed
 * bit positions, and Body lays each word out in little-endian byte order. Play repeats the decode
 * loop under a rising time limit until the data is used up. AssertView then compares the copied
 * image and the event list against the same expected pixels. Each test sets the decoder format
 * before adding data.
 */
using System;
using System.Linq;
using Xunit;

// EBPlayer's playback through its EventBase, as readHeader and thread_raw drive it, on event words made here.
public class PlaybackTests
{
    // EVT 2.0: 32-bit words
    static ulong TimeHigh20(ulong t) { return 0x80000000UL | (t >> 6); }
    /// <summary>
    /// Bits 22–27 hold the low 6 bits of the timestamp, which the decoder joins to the preceding
    /// time-high word: TimeHigh20(64000) carries 1000, and a CD with t 5 gives 64005.
    /// </summary>
    static ulong Cd20(bool on, ulong t, ulong x, ulong y)
    {
        return (on ? 0x10000000UL : 0UL) | ((t & 63) << 22) | (x << 11) | y;
    }

    // EVT 2.1: 64-bit words
    static ulong TimeHigh21(ulong t) { return 0x8000000000000000UL | ((t >> 6) << 32); }
    /// <summary>
    /// The low 32 bits are a mask of pixels counted from x: mask 0x5 sets bits 0 and 2, giving x 32
    /// and 34, and 0x80000000 sets bit 31, giving x 64 + 31 = 95.
    /// </summary>
    static ulong Cd21(bool on, ulong t, ulong x, ulong y, uint valid)
    {
        return (on ? 0x1000000000000000UL : 0UL) | ((t & 63) << 54) | (x << 43) | (y << 32) | valid;
    }

    // EVT 3.0: 16-bit words
    const ushort ADDR_Y = 0x0000, ADDR_X = 0x2000, VECT_BASE_X = 0x3000, VECT_12 = 0x4000;
    const ushort TIME_LOW = 0x6000, TIME_HIGH = 0x8000, POS = 0x0800;

    static byte[] Body(int wordSize, params ulong[] words)
    {
        // Each word yields wordSize bytes, least significant first.
        return words.SelectMany(w => Enumerable.Range(0, wordSize).Select(i => (byte)(w >> (8 * i)))).ToArray();
    }

    // readHeader picks the decoder; thread_raw hands the body over and decodes while targetTime advances
    static EventBase Play(int format, params byte[][] chunks)
    {
        EventBase ev = new EventBase(2);
        ev.resetDecoder(format);
        foreach (byte[] chunk in chunks) ev.addRawData(chunk);
        ulong targetTime = 1000000;
        // The loop is capped at a million passes so a decoder that never drains fails rather than
        // hangs. Starting at 1,000,000 and adding 100,000 each time the limit is reached, the
        // limit passes 2^32 after about 42,940 raises, which the 34-bit test needs.
        for (int n = 0; n < 1000000 && ev.isDataAvail(); n++) {
            if (ev.decodeUntilTime(targetTime, 0)) targetTime += 100000;
        }
        return ev;
    }

    static void AssertView(EventBase ev, params (int x, int y, byte p)[] pixels)
    {
        byte[,] copiedImage = new byte[480, 640];
        ev.moveImage(copiedImage);
        int marked = 0;
        // Counting marked pixels catches any extra pixel the decoder sets, which the per-pixel
        // checks alone would miss.
        foreach (byte pixel in copiedImage) {
            if (pixel != EventBase.ATTR_NONE) marked++;
        }
        Assert.Equal(pixels.Length, marked);
        foreach (var px in pixels) {
            Assert.Equal(px.p, copiedImage[px.y, px.x]);
        }
        // The event list must hold the same pixels in the same order, with each event's p equal to
        // the byte expected in the image.
        Assert.Equal(pixels, ev.eventList.Select(e => ((int)e.x, (int)e.y, e.p)));
    }

    [Fact]
    public void PlaysEvt20()
    {
        EventBase ev = Play(EventBase.FMT_EVT20, Body(4, TimeHigh20(64000), Cd20(true, 5, 10, 20), Cd20(false, 7, 11, 20)));

        AssertView(ev, (10, 20, 1), (11, 20, 0));
        Assert.Equal(new ulong[] { 64005, 64007 }, ev.eventList.Select(e => e.t));
        Assert.Equal(64007UL, ev.currTime);
    }

    [Fact]
    public void PlaysEvt21()
    {
        EventBase ev = Play(EventBase.FMT_EVT21, Body(8, TimeHigh21(64000), Cd21(true, 3, 32, 7, 0x5), Cd21(false, 9, 64, 8, 0x80000000)));

        AssertView(ev, (32, 7, 1), (34, 7, 1), (95, 8, 0));
        Assert.Equal(64009UL, ev.currTime);
    }

    [Fact]
    public void PlaysEvt21WordsSplitAcrossReads()
    {
        byte[] body = Body(8, TimeHigh21(64000), Cd21(true, 3, 32, 7, 0x5), Cd21(false, 9, 64, 8, 0x80000000));
        // Thirteen bytes is one whole 8-byte word plus five bytes of the second, so the first CD
        // word is split between two addRawData calls.
        EventBase ev = Play(EventBase.FMT_EVT21, body.Take(13).ToArray(), body.Skip(13).ToArray());

        AssertView(ev, (32, 7, 1), (34, 7, 1), (95, 8, 0));
        Assert.Equal(64009UL, ev.currTime);
    }

    [Fact]
    public void PlaysEvt30()
    {
        // Time is the high word's 0x010 shifted left 12 bits joined with the low word's 0x020,
        // giving 0x10020. The vector mask 0x3 sets bits 0 and 1, so x 50 and 51 of row 30 take the
        // base word's polarity, which lacks POS.
        EventBase ev = Play(EventBase.FMT_EVT30, Body(2, TIME_HIGH | 0x010, TIME_LOW | 0x020,
            ADDR_Y | 30, ADDR_X | POS | 40, VECT_BASE_X | 50, VECT_12 | 0x3));

        AssertView(ev, (40, 30, 1), (50, 30, 0), (51, 30, 0));
        Assert.Equal(0x10020UL, ev.currTime);
    }

    [Theory]
    [InlineData(EventBase.FMT_EVT20)]
    [InlineData(EventBase.FMT_EVT21)]
    [InlineData(EventBase.FMT_EVT30)]
    public void DecodeUntilTimeStopsAtTheLimitAndGoesOnFromThere(int format)
    {
        byte[] body =
            format == EventBase.FMT_EVT20 ? Body(4, TimeHigh20(0), Cd20(true, 10, 1, 0), Cd20(true, 50, 2, 0), Cd20(true, 60, 3, 0)) :
            format == EventBase.FMT_EVT21 ? Body(8, TimeHigh21(0), Cd21(true, 10, 1, 0, 1), Cd21(true, 50, 2, 0, 1), Cd21(true, 60, 3, 0, 1)) :
            Body(2, TIME_HIGH, TIME_LOW | 10, ADDR_Y, ADDR_X | POS | 1, TIME_LOW | 50, ADDR_X | POS | 2, TIME_LOW | 60, ADDR_X | POS | 3);
        EventBase ev = new EventBase(2);
        ev.resetDecoder(format);
        ev.addRawData(body);

        // True means decoding stopped at the limit with data left: the event at time 10 is drawn
        // and the one at 60 is not. The second call returns false once the data runs out.
        Assert.True(ev.decodeUntilTime(50, 0));
        Assert.Equal(50UL, ev.currTime);
        Assert.Equal(EventBase.ATTR_POSITIVE, ev.image[0, 1]);
        Assert.Equal(EventBase.ATTR_NONE, ev.image[0, 3]);
        Assert.True(ev.isDataAvail());

        Assert.False(ev.decodeUntilTime(1000, 0));
        Assert.Equal(60UL, ev.currTime);
        Assert.Equal(EventBase.ATTR_POSITIVE, ev.image[0, 3]);
        Assert.False(ev.isDataAvail());
    }

    [Theory]
    [InlineData(EventBase.FMT_EVT20)]
    [InlineData(EventBase.FMT_EVT21)]
    public void ThirtyFourBitTimeMovesForwardAcrossATimeHighStep(int format)
    {
        const ulong step = 1UL << 32;   // beyond 32 bits of microseconds
        byte[] body = format == EventBase.FMT_EVT20
            ? Body(4, TimeHigh20(step - 64), Cd20(true, 63, 1, 1), TimeHigh20(step), Cd20(true, 1, 2, 1))
            : Body(8, TimeHigh21(step - 64), Cd21(true, 63, 1, 1, 1), TimeHigh21(step), Cd21(true, 1, 2, 1, 1));

        EventBase ev = Play(format, body);

        Assert.Equal(new ulong[] { step - 1, step + 1 }, ev.eventList.Select(e => e.t));
        Assert.Equal(step + 1, ev.currTime);
    }
}
