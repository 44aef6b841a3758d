/*
 * Turns queued raw byte buffers of camera events into pixel events, reading them as 32-bit
 * (FMT_EVT20), 64-bit (FMT_EVT21) or 16-bit (FMT_EVT30) words assembled low byte first. Buffers
 * enter through addRawData, and each decodeUntilTime call passes the head buffer to the matching
 * decodeUntilTime_ loop. That loop hands each whole word to a decodeSub_ method, which updates the
 * running event and the clock currTime and sends emitted events through addEvent and updateImage.
 * Decoding stops once currTime reaches the requested time; currIndex, the partial word and the
 * running event carry over, so the next call resumes mid-buffer or mid-word. resetDecoder switches
 * format and drops all of that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class EventBase
{
    /// <summary>
    /// Values for format; decodeUntilTime drops a buffer unread when format holds any other value.
    /// </summary>
    public const int FMT_EVT20 = 0;
    public const int FMT_EVT21 = 1;
    public const int FMT_EVT30 = 2;

    /// <summary>
    /// Size of image, which is indexed [y, x]; events outside it still reach eventList but are not
    /// drawn.
    /// </summary>
    public const int IMG_WIDTH = 640;
    public const int IMG_HEIGHT = 480;

    /// <summary>
    /// One decoded event with pixel x, y, polarity p (set to 0 or 1 by the decoders) and time t;
    /// the decoder's running instance also holds partly built time bits in t.
    /// </summary>
    public class Event
    {
        public ushort x;
        public ushort y;
        public byte p;
        public ulong t;

        public Event()
        {
            x = 0;
            y = 0;
            p = 0;
            t = 0;
        }

        /// <summary>
        /// The 64-bit decoder uses this so that vector expansion can step x on a scratch instance
        /// without moving the running event.
        /// </summary>
        public void copy(Event e)
        {
            this.x = e.x;
            this.y = e.y;
            this.p = e.p;
            this.t = e.t;
        }
    }

    /// <summary>
    /// Pixel values in image: polarity 0 or 1, ORed with ATTR_SELECTED inside the selected area
    /// (giving 2 or 3), or ATTR_NONE for a pixel with no event since the last clear.
    /// </summary>
    public const byte ATTR_POSITIVE = 1;
    public const byte ATTR_NEGATIVE = 0;
    public const byte ATTR_SELECTED = 2;
    public const byte ATTR_NONE = 255;

    /// <summary>
    /// Polarity filter passed through the decode calls: POL_POS_ONLY drops p == 0 and POL_NEG_ONLY
    /// drops p == 1, in both eventList and image.
    /// </summary>
    public const int POL_BOTH = 0;
    public const int POL_POS_ONLY = 1;
    public const int POL_NEG_ONLY = 2;

    /// <summary>
    /// Running sensor clock; only its low 34 bits (32- and 64-bit formats) or low 24 bits (16-bit
    /// format) come from the stream, and the upper bits count wraparounds.
    /// </summary>
    public ulong currTime;    // [us]
    public ulong beginTime;
    public ulong lastTime;

    public byte[,] image;    // EVT2x format

    public List<Event> eventList;
    /// <summary>
    /// Queue of undecoded buffers; decodeUntilTime works only on index 0 and removes it once it is
    /// fully consumed.
    /// </summary>
    public List<byte[]> rawDataList = new List<byte[]>();

    public int format = FMT_EVT30;

    public bool bSelected = false;

    // --------------------------------------------
// EVT2.0 command
    // --------------------------------------------
    const UInt32 EVT20_MASK = 0xF0000000;
    /// <summary>
    /// Type codes in the top nibble of a 32-bit word, matched against d &amp; EVT20_MASK.
    /// </summary>
    const UInt32 EVT20_OFF = 0x00000000;
    const UInt32 EVT20_ON = 0x10000000;
    const UInt32 EVT20_TIME_HIGH = 0x80000000;

    const UInt32 EXT20_TRIGGER = 0xA0000000;
    const UInt32 EXT20_OTHERS = 0xE0000000;
    const UInt32 EXT20_CONTINUED = 0xF0000000;

    /// <summary>
    /// Event words hold the low 6 time bits in bits 22-27, x in bits 11-21 and y in bits 0-10;
    /// time-high words carry 28 bits in bits 0-27, which become time bits 6-33.
    /// </summary>
    const UInt32 EVT20_TIME_MASK = 0x0FC0_0000;
    const int EVT20_TIME_SFT = 22;

    const UInt32 EVT20_X_MASK = 0x003F_F800;
    const int EVT20_X_SFT = 11;

    const UInt32 EVT20_Y_MASK = 0x0000_07FF;
    const int EVT20_Y_SFT = 0;

    const UInt32 EVT20_HTIM_MASK = 0x0FFFFFFF;
    const int EVT20_HTIM_SFT = 0;

    // --------------------------------------------
// EVT2.1 command
    // --------------------------------------------
    const UInt64 EVT21_MASK = 0xF000000000000000;
    const UInt64 EVT21_NEG = 0x0000000000000000;
    const UInt64 EVT21_POS = 0x1000000000000000;
    const UInt64 EVT21_TIME_HIGH = 0x8000000000000000;

    const UInt64 EXT21_TRIGGER = 0xA000000000000000;


    /// <summary>
    /// Bits 54-59 hold the low 6 time bits, 43-53 the base x, 32-42 y, and 0-31 a mask of 32 pixels
    /// starting at base x; time-high words carry 28 bits in bits 32-59.
    /// </summary>
    const UInt64 EVT21_TIME_MASK = 0x0FC0000000000000;
    const int EVT21_TIME_SFT = 54;

    const UInt64 EVT21_X_MASK = 0x003FF80000000000;
    const int EVT21_X_SFT = 43;

    const UInt64 EVT21_Y_MASK = 0x000007FF00000000;
    const int EVT21_Y_SFT = 32;

    const UInt64 EVT21_V_MASK = 0x00000000FFFFFFFF;
    const int EVT21_V_SFT = 0;

    const UInt64 EVT21_HTIM_MASK = 0x0FFFFFFF00000000;
    const int EVT21_HTIM_SFT = 32;

    // --------------------------------------------
// EVT3.0 command
    // --------------------------------------------
    const UInt16 EVT30_MASK = 0xF000;
    /// <summary>
    /// Word types in the top nibble; EVT_ADDR_Y is 0, so a word with bits 12-15 clear sets y.
    /// </summary>
    const UInt16 EVT_ADDR_Y = 0x0000;
    const UInt16 EVT_ADDR_X = 0x2000;
    const UInt16 VECT_BASE_X = 0x3000;
    const UInt16 VECT_12 = 0x4000;
    const UInt16 VECT_8 = 0x5000;
    const UInt16 EVT_TIME_LOW = 0x6000;
    const UInt16 CONTINUED_4 = 0x7000;
    const UInt16 EVT_TIME_HIGH = 0x8000;
    const UInt16 EXT_TRIGGER = 0xA000;
    const UInt16 OTHERS = 0xE000;
    const UInt16 CONTINUED_12 = 0xF000;

    // --------------------------------------------
    // Decoder
    // --------------------------------------------
    private UInt64 prevData = 0;
    private int byteCnt = 0;

    /// <summary>
    /// currCmd is the type nibble of the word in hand; prevCmd is the type that continuation words
    /// reuse.
    /// </summary>
    private UInt16 currCmd = 0;
    private UInt16 prevCmd = 0;

    /// <summary>
    /// e is the running event, whose fields persist between words; e_based is the cursor that
    /// vector words step along x.
    /// </summary>
    private Event e;
    private Event e_based;

    /// <summary>
    /// Offset in rawDataList[0] where the next decode call resumes after a stop at the time limit;
    /// 0 for a fresh buffer.
    /// </summary>
    private int currIndex = 0;

    
    /// <summary>
    /// Sets every pixel to ATTR_NONE, which is distinct from polarity 0.
    /// </summary>
    public void clearImage()
    {
        for (int i = 0; i < IMG_HEIGHT; i++)
        {
            for (int j = 0; j < IMG_WIDTH; j++)
            {
                image[i, j] = ATTR_NONE;
            }
        }
    }

    /// <summary>
    /// dest must be at least IMG_HEIGHT by IMG_WIDTH, or the indexing throws; image is left as it
    /// is.
    /// </summary>
    public void copyImage(byte[,] dest)
    {
        for (int i = 0; i < IMG_HEIGHT; i++)
        {
            for (int j = 0; j < IMG_WIDTH; j++)
            {
                dest[i, j]=image[i, j];
            }
        }        
    }

    /// <summary>
    /// Copies and clears in one pass, so each frame in dest holds only the events drawn since the
    /// last moveImage or clearImage.
    /// </summary>
    public void moveImage(byte[,] dest)
    {
        for (int i = 0; i < IMG_HEIGHT; i++)
        {
            for (int j = 0; j < IMG_WIDTH; j++)
            {
                dest[i, j] = image[i, j];
                image[i, j] = ATTR_NONE;
            }
        }
    }

    /// <summary>
    /// Returns how many events were dropped.
    /// </summary>
    public int purgeEvent()
    {
        int c = eventList.Count();
        eventList.Clear();
        return c;
    }

    /// <summary>
    /// Stores a new Event rather than the one passed in, because the decoders keep mutating that
    /// instance; without the copy, every list entry would end up as the last decoded event.
    /// </summary>
    public void addEvent( Event e, int polarity)
    {
        if (polarity == EventBase.POL_POS_ONLY && e.p == 0)
            return;
        if (polarity == EventBase.POL_NEG_ONLY && e.p == 1)
            return;

        Event e2 = new Event();

        e2.p = e.p;
        e2.x = e.x;
        e2.y = e.y;
        e2.t = e.t;

        eventList.Add(e2);
    }

    public EventBase(int format)
    {
        image = new byte[IMG_HEIGHT, IMG_WIDTH];
        clearImage();

        eventList = new List<Event>();
        purgeEvent();

        // eventList is created before this call because resetDecoder calls purgeEvent on it.
        resetDecoder(format);

        beginTime = 0;
        lastTime = 0;

        clearSelectedArea();
    }

    public bool isDataAvail()
    {
        if (rawDataList.Count == 0)
            return false;
        else
            return true;
    }

    /// <summary>
    /// The array itself is queued rather than a copy, so later changes to it show up in decoding.
    /// </summary>
    public void addRawData( byte[] rawData )
    {
        rawDataList.Add(rawData);
    }

    /// <summary>
    /// Discards queued buffers, events, any half-assembled word and the clock, and gives e and
    /// e_based fresh instances; image is not cleared.
    /// </summary>
    public void resetDecoder(int format)
    {
        this.format = format;

        prevData = 0;
        byteCnt = 0;
        currTime = 0;
        currIndex = 0;

        currCmd = 0;
        prevCmd = 0;

        e = new Event();
        e_based = new Event();

        rawDataList.Clear();

        purgeEvent();
    }

    /// <summary>
    /// Inclusive pixel bounds of the highlighted area, read by updateImage only while bSelected is
    /// true.
    /// </summary>
    public ushort min_x = 0, min_y = 0, max_x = 0, max_y = 0;
    public void setSelectedArea(ushort minX, ushort minY, ushort maxX, ushort maxY)
    {
        this.min_x = minX;
        this.min_y = minY;
        this.max_x = maxX;
        this.max_y = maxY;
        bSelected = true;
    }
    public void clearSelectedArea()
    {
        bSelected = false;
    }

    /// <summary>
    /// A later event at the same pixel overwrites the earlier value. Decoded coordinates come from
    /// 11-bit fields and can reach 2047, so the bounds check below drops anything off the 640 by
    /// 480 grid.
    /// </summary>
    private void updateImage(Event e, int polarity)
    {
        if (polarity == EventBase.POL_POS_ONLY && e.p == 0)
            return;
        if (polarity == EventBase.POL_NEG_ONLY && e.p == 1)
            return;


        if (e.x < IMG_WIDTH && e.y < IMG_HEIGHT)
        {
            // selected area
            if (bSelected && e.x >= min_x && e.x <= max_x &&
                e.y >= min_y && e.y <= max_y)
            {
                // Example: inside the area, p = 1 stores 3 and p = 0 stores 2.
                image[e.y, e.x] = (byte)(e.p | ATTR_SELECTED);
            }
            else
            {
                image[e.y, e.x] = e.p;
            }
        }
    }

    /// <summary>
    /// Merges a 34-bit timestamp into currTime. A value above the current low bits replaces them,
    /// and a value more than 32768 below them counts as a wrap and bumps the upper bits. Any other
    /// value leaves currTime unchanged. Example: with low bits 0x3FFFFFFF0 and t = 0x20, the upper
    /// bits go up by one and the low bits become 0x20.
    /// </summary>
    private void updateTime_34(ulong t)
    {
        ulong timeL = (currTime & 0x3FFFFFFFF);         // lower 34 bits of sensor time
        ulong timeH = (currTime >> 34);                 // upper (64-34) bits of sensor time

        if (t > timeL)
        {
            currTime = (timeH << 34) | t;
        }
        else if ((long)t < ((long)timeL - 32768))
        {
            currTime = ((timeH + 1) << 34) | t;
        }
    }

    /// <summary>
    /// Applies the same rule over 24 bits. Example: with low bits 0xFFFF00, t = 0x100 lies more
    /// than 32768 below them, so the upper part goes up by one and the low bits become 0x100.
    /// </summary>
    private void updateTime_24(uint t)
    {
        int localTimeL = (int)(currTime & 0xFFFFFF);    // lower 24 bits of sensor time
        int localTimeH = (int)(currTime >> 24);         // upper (64-24) bits of sensor time

        if (t > localTimeL)
        {
            currTime = (((ulong)localTimeH << 24) | t);
        }
        else if ((int)t < (localTimeL - 32768))
        {
            currTime = (((ulong)(localTimeH + 1) << 24) | t);
        }

    }


    /// <summary>
    /// Handles one 32-bit word, then checks the limit after every word, ignored types included, so
    /// decoding stops right after the word that crosses timeLimit.
    /// </summary>
    public bool decodeSub_20(uint d, UInt64 timeLimit, int polarity)
    {
        switch (d & EVT20_MASK)
        {
            case EVT20_OFF:
                // Keeps time bits 6-33 from the last time-high word and replaces bits 0-5.
                // Example: a time-high payload of 0x10 sets e.t to 0x400, and an event word with
                // time field 5 then gives 0x405.
                e.t = (e.t & 0x3FFFFFFC0) | ((d & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                updateTime_34(e.t);

                e.x = (UInt16)((d & EVT20_X_MASK) >> EVT20_X_SFT);
                e.y = (UInt16)(d & EVT20_Y_MASK);
                e.p = 0;
                addEvent(e, polarity);
                updateImage(e, polarity);
                break;

            case EVT20_ON:
                e.t = (e.t & 0x3FFFFFFC0) | ((d & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                updateTime_34(e.t);

                e.x = (UInt16)((d & EVT20_X_MASK) >> EVT20_X_SFT);
                e.y = (UInt16)(d & EVT20_Y_MASK);
                e.p = 1;
                addEvent(e, polarity);
                updateImage(e, polarity);
                break;

            case EVT20_TIME_HIGH:
                // Places the 28-bit payload in time bits 6-33 and clears the low six bits until
                // the next event word fills them.
                e.t = (UInt64)(d & EVT20_HTIM_MASK) << 6;
                updateTime_34(e.t);
                break;

            case EXT20_TRIGGER:
            case EXT20_OTHERS:
            case EXT20_CONTINUED:
                break;
        }
        if (currTime >= timeLimit)
        {
            return true;
        }
        return false;
    }

    // return true if the time limit was reached
    public bool decodeUntilTime_20(byte[] rawData, UInt64 timeTo, int polarity)
    {
        if (rawData == null)
        {
            return false;
        }

        // Starting at currIndex resumes after an earlier stop. At the end of the buffer, currIndex
        // returns to 0 and false goes back so that decodeUntilTime removes the buffer, while
        // leftover bytes stay in prevData for the next buffer.
        for (int i = currIndex; i < rawData.Length; i++)
        {
            prevData |= ((UInt64)rawData[i]) << (byteCnt * 8);
            byteCnt++;

            // Set buffer as unsigned int
            if (byteCnt == 4)
            {
                UInt32 d = (UInt32)prevData;

                prevData = 0;
                byteCnt = 0;
                if (decodeSub_20(d, timeTo, polarity) == true)
                {
                    // Resumes just past the word that hit the limit; if that word ended the
                    // buffer, the next call finds no bytes, returns false and the buffer is
                    // removed.
                    currIndex = i + 1;
                    return true;
                }
            }
        }

        currIndex = 0;

        return false;
    }

    /// <summary>
    /// Follows the same flow as decodeSub_20 for 64-bit words, except that one event word expands
    /// into up to 32 events along x.
    /// </summary>
    public bool decodeSub_21(UInt64 d, UInt64 timeLimit, int polarity)
    {
        switch (d & EVT21_MASK)
        {
            case EVT21_NEG:
                e.t = (e.t & 0x3FFFFFFC0) | ((d & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                updateTime_34(e.t);

                e.x = (UInt16)((d & EVT21_X_MASK) >> EVT21_X_SFT);
                e.y = (UInt16)((d & EVT21_Y_MASK) >> EVT21_Y_SFT);
                e.p = 0;

                // e_based walks along x so that e keeps the base x. Example: base x 100 with mask
                // 0x5 emits events at x 100 and 102.
                e_based.copy(e);
                for ( int i=0; i < 32; i++)
                {
                    if ((d & ((UInt64)1 << i)) != 0)
                    {
                        addEvent(e_based, polarity);
                        updateImage(e_based, polarity);
                    }
                    e_based.x += 1;
                }

                 break;

            case EVT21_POS:
                e.t = (e.t & 0x3FFFFFFC0) | ((d & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                updateTime_34(e.t);

                e.x = (UInt16)((d & EVT21_X_MASK) >> EVT21_X_SFT);
                e.y = (UInt16)((d & EVT21_Y_MASK) >> EVT21_Y_SFT);
                e.p = 1;

                e_based.copy(e);
                for (int i = 0; i < 32; i++)
                {
                    if ((d & ((UInt64)1 << i)) != 0)
                    {
                        addEvent(e_based, polarity);
                        updateImage(e_based, polarity);
                    }
                    e_based.x += 1;
                }
                break;

            case EVT21_TIME_HIGH:
                // Moves bits 32-59 down to bits 0-27, then up into time bits 6-33, the same layout
                // as the 32-bit format.
                e.t = ((d & EVT21_HTIM_MASK) >> EVT21_HTIM_SFT) << 6;
                updateTime_34(e.t);
                break;

            case EXT21_TRIGGER:
                break;
        }
        if (currTime >= timeLimit)
        {
            return true;
        }
        return false;
    }

    public bool decodeUntilTime_21(byte[] rawData, UInt64 timeTo, int polarity)
    {
        if (rawData == null)
        {
            return false;
        }
        for (int i = currIndex; i < rawData.Length; i++)
        {
            prevData |= ((UInt64)rawData[i]) << (byteCnt * 8);
            byteCnt++;

            // Set buffer as unsigned long
            if (byteCnt == 8)
            {
                UInt64 d = prevData;

                prevData = 0;
                byteCnt = 0;
                if (decodeSub_21(d, timeTo, polarity) == true)
                {
                    currIndex = i + 1;
                    return true;
                }
            }
        }

        currIndex = 0;

        return false;
    }

    /// <summary>
    /// Each 16-bit word carries only part of an event (y, x with polarity, or a base x and pixel
    /// masks), so fields persist in e and e_based between words. Only time words, directly or
    /// through a continuation, can stop decoding here.
    /// </summary>
    public bool decodeSub_30(UInt16 d, UInt64 timeLimit, int polarity)
    {
        currCmd = (UInt16)(d & EVT30_MASK);
        switch (currCmd)
        {
            case EVT_ADDR_Y:
                e.y = (UInt16)(d & 0x7ff);
                prevCmd = currCmd;
                break;

            case EVT_ADDR_X:
                e.p = ((d & (1 << 11)) != 0) ? (byte)1 : (byte)0;
                e.x = (UInt16)(d & 0x7ff);
                // Emits one event at the stored y with whatever time has been built so far.
                addEvent(e, polarity);
                updateImage(e, polarity);
                prevCmd = currCmd;
                break;

            case VECT_BASE_X:
                e.p = ((d & (1 << 11)) != 0) ? (byte)1 : (byte)0;
                e.x = (UInt16)(d & 0x7ff);
                // Assigns the reference, so e_based and e become one object and later vector steps
                // also move e.x.
                e_based = e;
                prevCmd = currCmd;
                break;

            case VECT_12:
                // Bit i marks a pixel at base x + i. x advances all 12 steps even for clear bits,
                // so a following vector word continues where this one ended. Example: base x 100
                // and payload 0x005 emit x 100 and 102 and leave base x at 112.
                for (int i = 0; i < 12; i++)
                {
                    if ((d & (1 << i)) != 0)
                    {
                        addEvent(e_based, polarity);
                        updateImage(e_based, polarity);
                    }
                    e_based.x += 1;
                }
                prevCmd = currCmd;
                break;

            case VECT_8:
                for (int i = 0; i < 8; i++)
                {
                    if ((d & (1 << i)) != 0)
                    {
                        addEvent(e_based, polarity);
                        updateImage(e_based, polarity);
                    }
                    e_based.x += 1;
                }
                prevCmd = currCmd;
                break;

            case EVT_TIME_LOW:
                // Keeps the high 12 bits from the last time-high word and sets the low 12; the
                // 24-bit result goes through updateTime_24.
                e.t = (e.t & 0xFFFF000) | ((UInt64)d & 0xFFF);
                updateTime_24((uint)e.t);
                if (currTime >= timeLimit)
                {
                    return true;
                }
                prevCmd = currCmd;
                break;

            case EVT_TIME_HIGH:
                e.t = ((UInt64)d & 0xFFF) << 12;
                updateTime_24((uint)e.t);
                if (currTime >= timeLimit)
                {
                    return true;
                }
                prevCmd = currCmd;
                break;

            case CONTINUED_4:
                // Decodes these 4 bits as the payload of a word of the previous type. Example:
                // after a VECT_12 word, payload 0x3 emits pixels at the current base x and the one
                // after it.
                if (decodeSub_30((UInt16)(prevCmd | (d & 0x0F)), timeLimit, polarity) == true)
                {
                    return true;
                }
                break;

            case CONTINUED_12:
                if (decodeSub_30((UInt16)(prevCmd | (d & 0xFFF)), timeLimit, polarity) == true)
                {
                    return true;
                }
                break;

            case EXT_TRIGGER:
                prevCmd = currCmd;
                break;

            case OTHERS:
                prevCmd = currCmd;
                break;
        }

        return false;
    }

    // return true if the time limit was reached
    public bool decodeUntilTime_30(byte[] rawData, UInt64 timeTo, int polarity)
    {
        if (rawData == null)
        {
            return false;
        }

        // Pairs bytes into 16-bit words, low byte first, with the same resume and carry-over rules
        // as the 32-bit loop.
        for (int i = currIndex; i < rawData.Length; i++)
        {
            prevData |= ((UInt64)rawData[i]) << (byteCnt * 8);
            byteCnt++;

            // Set buffer as unsigned short
            if (byteCnt == 2)
            {
                UInt16 d = (UInt16)prevData;

                prevData = 0;
                byteCnt = 0;
                if (decodeSub_30(d, timeTo, polarity) == true)
                {
                    currIndex = i + 1;
                    return true;
                }
            }
        }

        currIndex = 0;

        return false;
    }

    /// <summary>
    /// Consumes at most one queued buffer per call, so reaching timeTo can take several calls while
    /// buffers remain.
    /// </summary>
    public bool decodeUntilTime(UInt64 timeTo, int polarity)
    {
        if (rawDataList.Count == 0)
            return false;
        // The test is strict here, while the decoders use >=: with currTime equal to timeTo, at
        // least one more word is decoded, and the 32- and 64-bit formats return true right after
        // it.
        if (currTime > timeTo)
        {
            return true;
        }

        byte[] rawData = rawDataList[0];
        
        bool bTimeUp = false;

        // With an unknown format, bTimeUp stays false, so the buffer is dropped unread.
        switch (format)
        {
            case FMT_EVT20:
                bTimeUp = decodeUntilTime_20(rawData, timeTo, polarity);
                break;
            case FMT_EVT21:
                bTimeUp = decodeUntilTime_21(rawData, timeTo, polarity);
                break;
            case FMT_EVT30:
                 bTimeUp = decodeUntilTime_30(rawData, timeTo, polarity);
                break;
        }

        // whole buffer decoded
        if (bTimeUp==false)
        {
            // Reached only once the whole buffer is consumed; resetting currIndex lets the next
            // buffer start at its first byte.
            rawDataList.RemoveAt(0);
            currIndex = 0;
        }
        return bTimeUp;
    }

}
