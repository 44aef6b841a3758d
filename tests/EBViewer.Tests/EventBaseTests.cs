/*
 * Feeds words to an EventBase constructed with its format and checks the image, the event list and
 * currTime after decoding. Words turns each 16-bit word into two bytes, low byte first. Decode
 * adds all of them and runs one decodeUntilTime pass with the given limit and polarity setting.
 * The cases cover vector runs, stopping and resuming at a time limit, polarity filtering, the
 * selected-area flag, time-high wraparound and a word split across chunks.
 */
using System;
using System.Linq;
using Xunit;

// The EVT 3.0 and 2.1 rules of EBViewer's EventBase, on hand-made words.
public class EventBaseTests
{
    const ushort ADDR_Y = 0x0000, ADDR_X = 0x2000, VECT_BASE_X = 0x3000, VECT_12 = 0x4000, VECT_8 = 0x5000;
    const ushort TIME_LOW = 0x6000, TIME_HIGH = 0x8000, POS = 0x0800;

    static byte[] Words(params ushort[] words)
    {
        return words.SelectMany(w => new byte[] { (byte)w, (byte)(w >> 8) }).ToArray();
    }

    static EventBase Decode(ulong timeTo, int polarity, params ushort[] words)
    {
        EventBase ev = new EventBase(EventBase.FMT_EVT30);
        ev.addRawData(Words(words));
        ev.decodeUntilTime(timeTo, polarity);
        return ev;
    }

    [Fact]
    public void VectorEventsSetExactlyTheRunOfPixelsTheirBitsName()
    {
        EventBase ev = Decode(1000, EventBase.POL_BOTH,
            ADDR_Y | 10, VECT_BASE_X | POS | 100, VECT_12 | 0x805, VECT_8 | 0x81);

        int[] expected = { 100, 102, 111, 112, 119 };
        for (int x = 0; x < EventBase.IMG_WIDTH; x++) {
            Assert.Equal(expected.Contains(x) ? EventBase.ATTR_POSITIVE : EventBase.ATTR_NONE, ev.image[10, x]);
        }
        Assert.Equal(expected, ev.eventList.Select(e => (int)e.x));
    }

    [Fact]
    public void DecodeUntilTimeStopsAtTheLimitAndResumesThere()
    {
        EventBase ev = new EventBase(EventBase.FMT_EVT30);
        ev.addRawData(Words(TIME_HIGH, TIME_LOW | 100, ADDR_Y | 1, ADDR_X | POS | 1,
                            TIME_LOW | 200, ADDR_X | POS | 2, TIME_LOW | 300, ADDR_X | POS | 3));

        Assert.True(ev.decodeUntilTime(200, 0));
        Assert.Equal(200UL, ev.currTime);
        Assert.Equal(EventBase.ATTR_POSITIVE, ev.image[1, 1]);
        // currTime already reads 200, but x 2, stamped 200, is not drawn yet. The next call picks
        // it up, so no event is lost or repeated across the two calls.
        Assert.Equal(EventBase.ATTR_NONE, ev.image[1, 2]);
        Assert.True(ev.isDataAvail());

        Assert.False(ev.decodeUntilTime(1000, 0));
        Assert.Equal(300UL, ev.currTime);
        Assert.Equal(new ushort[] { 1, 2, 3 }, ev.eventList.Select(e => e.x));
        Assert.False(ev.isDataAvail());
    }

    [Fact]
    public void PositiveOnlyLeavesNegativeEventsOut()
    {
        // ADDR_X without POS is a negative event; with POL_POS_ONLY it reaches neither the image
        // nor the event list.
        EventBase ev = Decode(1000, EventBase.POL_POS_ONLY, ADDR_Y | 5, ADDR_X | 7, ADDR_X | POS | 8);

        Assert.Equal(EventBase.ATTR_NONE, ev.image[5, 7]);
        Assert.Equal(EventBase.ATTR_POSITIVE, ev.image[5, 8]);
        Assert.Equal(8, Assert.Single(ev.eventList).x);
    }

    [Fact]
    public void SelectedAreaMarksItsPixels()
    {
        EventBase ev = new EventBase(EventBase.FMT_EVT30);
        ev.setSelectedArea(10, 10, 20, 20);
        ev.addRawData(Words(ADDR_Y | 15, ADDR_X | POS | 15, ADDR_X | 16, ADDR_X | POS | 30));
        ev.decodeUntilTime(1000, 0);

        // Pixels inside the selected area get ATTR_SELECTED OR-ed onto their polarity flag, while
        // x 30 lies outside and keeps the plain flag.
        Assert.Equal(EventBase.ATTR_POSITIVE | EventBase.ATTR_SELECTED, ev.image[15, 15]);
        Assert.Equal(EventBase.ATTR_NEGATIVE | EventBase.ATTR_SELECTED, ev.image[15, 16]);
        Assert.Equal(EventBase.ATTR_POSITIVE, ev.image[15, 30]);
    }

    [Fact]
    public void TwentyFourBitTimeWrapsForward()
    {
        // From high 0xFFF and low 0xFFF, which is time 0xFFFFFF, a high word of 0 counts as a
        // wrap. The next time is therefore 0x1000000 plus 5 instead of falling back to 5.
        EventBase ev = Decode(ulong.MaxValue, 0, TIME_HIGH | 0xFFF, TIME_LOW | 0xFFF, TIME_HIGH, TIME_LOW | 5);

        Assert.Equal(0x1000005UL, ev.currTime);
    }

    [Fact]
    public void Evt21WordSplitAcrossChunksIsJoined()
    {
        ulong cd = 0x1000000000000000UL | (32UL << 43) | (7UL << 32) | 0x5;    // positive, x 32 and 34 of row 7
        byte[] word = Enumerable.Range(0, 8).Select(i => (byte)(cd >> (8 * i))).ToArray();
        EventBase ev = new EventBase(EventBase.FMT_EVT21);
        // Three bytes, then five: neither call alone holds a whole 8-byte word, and both decode
        // calls return false because the data runs out, yet the joined word still yields x 32 and
        // 34.
        ev.addRawData(word.Take(3).ToArray());
        ev.addRawData(word.Skip(3).ToArray());
        Assert.False(ev.decodeUntilTime(1000, 0));
        Assert.False(ev.decodeUntilTime(1000, 0));

        Assert.Equal(new ushort[] { 32, 34 }, ev.eventList.Select(e => e.x));
        Assert.Equal(EventBase.ATTR_POSITIVE, ev.image[7, 34]);
    }
}
