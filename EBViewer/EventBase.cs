/*
 * Decodes raw event-camera byte streams in three word formats (32-bit EVT2.0, 64-bit EVT2.1,
 * 16-bit EVT3.0) into Event records and a 640×480 per-pixel attribute image. Callers queue byte
 * chunks with addRawData and call decodeUntilTime repeatedly. Each call decodes the first queued
 * chunk until the running time reaches the requested value, remembers the byte position so the
 * next call resumes there, and drops the chunk once it is exhausted. Bytes of a word split across
 * two chunks stay in prevData and byteCnt and are completed from the next chunk. Stream timestamps
 * carry only 34 or 24 bits and are extended into the 64-bit currTime by wrap detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class EventBase
{
    public const int FMT_EVT20 = 0;     // Event format EVT2.0
    public const int FMT_EVT21 = 1;     // Event format EVT2.1
    public const int FMT_EVT30 = 2;     // Event format EVT3.0

    public const int IMG_WIDTH = 640;
    public const int IMG_HEIGHT = 480;

    // the followings are valid for image[][]
    public const byte ATTR_POSITIVE = 1;
    public const byte ATTR_NEGATIVE = 0;
    /// <summary>
    /// OR'd onto the polarity of pixels inside the selected area, giving 2 (negative) or 3
    /// (positive); ATTR_NONE marks a pixel that has had no event since the last clear.
    /// </summary>
    public const byte ATTR_SELECTED = 2;
    public const byte ATTR_NONE = 255;

    /// <summary>
    /// Filter used by both addEvent and updateImage; any value other than POL_POS_ONLY or
    /// POL_NEG_ONLY keeps both polarities.
    /// </summary>
    public const int POL_BOTH = 0;              // Display both polarity
    public const int POL_POS_ONLY = 1;          // Display positive polarity only
    public const int POL_NEG_ONLY = 2;          // Display negative polarity only
 
    // for EVT2.0 event decoding
    private const uint EVT20_MASK       = 0xF0000000;
    private const uint EVT20_OFF        = 0x00000000;
    private const uint EVT20_ON         = 0x10000000;
    private const uint EVT20_TIME_HIGH  = 0x80000000;
    private const uint EXT20_TRIGGER    = 0xA0000000;
    private const uint EXT20_OTHERS     = 0xE0000000;
    private const uint EXT20_CONTINUED  = 0xF0000000;

    /// <summary>
    /// EVT2.0 event word: bits 28–31 type, 22–27 low 6 timestamp bits, 11–21 x, 0–10 y. A TIME_HIGH
    /// word carries timestamp bits 6–33 in its low 28 bits.
    /// </summary>
    private const uint EVT20_TIME_MASK  = 0xFC00000;
    private const int  EVT20_TIME_SFT = 22;
    private const uint EVT20_X_MASK     = 0x003FF800;
    private const int  EVT20_X_SFT = 11;
    private const uint EVT20_Y_MASK     = 0x000007FF;
    private const int  EVT20_Y_SFT = 0;
    private const uint EVT20_HTIM_MASK  = 0x0FFFFFFF;
    private const int  EVT20_HTIM_SFT = 0;

    // for EVT2.1 event decoding
    private const ulong EVT21_MASK      = 0xF000000000000000UL;
    private const ulong EVT21_NEG       = 0x0000000000000000UL;
    private const ulong EVT21_POS       = 0x1000000000000000UL;
    private const ulong EVT21_TIME_HIGH = 0x8000000000000000UL;
    private const ulong EXT21_TRIGGER   = 0xA000000000000000UL;

    /// <summary>
    /// EVT2.1 event word: bits 60–63 type, 54–59 low 6 timestamp bits, 43–53 base x, 32–42 y, and
    /// 0–31 a mask of pixels starting at base x. A TIME_HIGH word carries timestamp bits 6–33 in
    /// bits 32–59.
    /// </summary>
    private const ulong EVT21_TIME_MASK = 0x0FC0000000000000UL;
    private const int   EVT21_TIME_SFT = 54;
    private const ulong EVT21_X_MASK    = 0x003FF80000000000UL;
    private const int   EVT21_X_SFT = 43;
    private const ulong EVT21_Y_MASK    = 0x000007FF00000000UL;
    private const int   EVT21_Y_SFT = 32;
    private const ulong EVT21_V_MASK    = 0x00000000FFFFFFFFUL;
    private const int   EVT21_V_SFT = 0;
    private const ulong EVT21_HTIM_MASK = 0x0FFFFFFF00000000UL;
    private const int   EVT21_HTIM_SFT = 32;

    // for EVT3.0 event decoding
    private const UInt16 EVT30_MASK      = 0xF000;
    /// <summary>
    /// EVT3.0 words are 16 bits with the type in the top 4 bits; CONTINUED_4 and CONTINUED_12 reuse
    /// the previous type with 4 or 12 fresh payload bits.
    /// </summary>
    private const UInt16 EVT_ADDR_Y      = 0x0000;
    private const UInt16 EVT_ADDR_X      = 0x2000;
    private const UInt16 VECT_BASE_X     = 0x3000;
    private const UInt16 VECT_12         = 0x4000;
    private const UInt16 VECT_8          = 0x5000;
    private const UInt16 EVT_TIME_LOW    = 0x6000;
    private const UInt16 CONTINUED_4     = 0x7000;
    private const UInt16 EVT_TIME_HIGH   = 0x8000;
    private const UInt16 EXT_TRIGGER     = 0xA000;
    private const UInt16 OTHERS          = 0xE000;
    private const UInt16 CONTINUED_12    = 0xF000;

    /// <summary>
    /// Polarity p is 0 for negative and 1 for positive. t is the timestamp as assembled from the
    /// stream (34 or 24 bits), not the extended currTime.
    /// </summary>
    public class Event
    {
        public UInt16 x;
        public UInt16 y;
        public byte p;
        public UInt64 t;

        public Event()
        {
            this.x = 0;
            this.y = 0;
            this.p = 0;
            this.t = 0;
        }
        public void copy(Event e)
        {
            this.x = e.x;
            this.y = e.y;
            this.p = e.p;
            this.t = e.t;
        }
    }

    public int format = EventBase.FMT_EVT30;
    /// <summary>
    /// 64-bit time extended from stream timestamps; it only grows during decoding and is zeroed by
    /// resetDecoder.
    /// </summary>
    public UInt64 currTime;
    public UInt64 beginTime;
    public UInt64 lastTime;
    public byte[,] image;
    public List<Event> eventList;


    // for decoding
    private UInt64 prevData;
    /// <summary>
    /// Number of bytes already gathered in prevData; bytes are packed little-endian, the first byte
    /// lowest.
    /// </summary>
    private int byteCnt;
    private UInt16 currCmd = 0;
    /// <summary>
    /// Type of the last non-continuation EVT3.0 word, used to rebuild continuation words.
    /// </summary>
    private UInt16 prevCmd = 0;
    /// <summary>
    /// Position in rawDataList[0] where the next decode resumes.
    /// </summary>
    private int currIndex = 0;
    /// <summary>
    /// e holds the decoder's running state (last y, x, polarity and partial timestamp); e_based is
    /// the cursor that vector words advance along x.
    /// </summary>
    private Event e;
    private Event e_based;


    /// <summary>
    /// Queue of undecoded chunks; only element 0 is decoded, and it is removed once used up.
    /// </summary>
    public List<byte[]> rawDataList = new List<byte[]>();

    public UInt16 min_x;
    public UInt16 min_y;
    public UInt16 max_x;
    public UInt16 max_y;
    public bool bSelected = false;


    public EventBase(int format)
    {
        // The image is indexed [y, x].
        this.image = new byte[IMG_HEIGHT, IMG_WIDTH];
        this.clearImage();

        this.eventList = new List<Event>();
        this.purgeEvent();

        // resetDecoder clears rawDataList, which already exists through its field initializer.
        this.resetDecoder(format);

        this.beginTime = 0;
        this.lastTime = 0;
        this.clearSelectedArea();
    }

    public void clearImage()
    {
        int x, y;
        for (y = 0; y < IMG_HEIGHT; y++)
        {
            for (x = 0; x < IMG_WIDTH; x++)
            {
                this.image[y, x] = ATTR_NONE;
            }
        }
    }

    public void copyImage(byte[,] dest)
    {
        int x, y;
        for (y = 0; y < IMG_HEIGHT; y++)
        {
            for (x = 0; x < IMG_WIDTH; x++)
            {
                dest[y,x] = this.image[y, x];
            }
        }
    }

    /// <summary>
    /// Like copyImage, but also resets each source pixel to ATTR_NONE. dest must be at least [480,
    /// 640].
    /// </summary>
    public void moveImage(byte[,] dest)
    {
        int x, y;
        for (y = 0; y < IMG_HEIGHT; y++)
        {
            for (x = 0; x < IMG_WIDTH; x++)
            {
                dest[y,x] = this.image[y, x];
                this.image[y, x] = ATTR_NONE;
            }
        }
    }

    public int purgeEvent()
    {
        int cnt = eventList.Count();
        eventList.Clear();
        return cnt;
    }

    /// <summary>
    /// Stores a copy because the decoder keeps mutating e and e_based after the call.
    /// </summary>
    public void addEvent(Event e, int polarity)
    {
        if (((polarity == POL_POS_ONLY) && (e.p == 0)) ||
           ((polarity == POL_NEG_ONLY) && (e.p == 1)))
        {
            return;
        }

        Event te = new Event();    // to make copy of Event structure
        te.p = e.p;
        te.x = e.x;
        te.y = e.y;
        te.t = e.t;

        eventList.Add(te);
    }


    public void addRawData(byte[] rawData)
    {
        this.rawDataList.Add(rawData);
    }

    public bool isDataAvail()
    {
        return this.rawDataList.Count > 0;
    }


    /// <summary>
    /// Clears queued data, events, time and partial-word state, but leaves the image, the
    /// selection, beginTime and lastTime unchanged.
    /// </summary>
    public void resetDecoder(int format)
    {
        this.format = format;
        this.prevData = 0;
        this.byteCnt = 0;
        this.currTime = 0;
        this.currIndex = 0;
        this.currCmd = 0;
        this.prevCmd = 0;
        this.e = new Event();
        this.e_based = new Event();
        this.rawDataList.Clear();
        this.purgeEvent();
    }

    public void setSelectedArea(UInt16 minX, UInt16 minY, UInt16 maxX, UInt16 maxY)
    {
        this.min_x = minX;
        this.min_y = minY;
        this.max_x = maxX;
        this.max_y = maxY;
        this.bSelected = true;
    }

    public void clearSelectedArea()
    {
        this.bSelected = false;
    }

    /// <summary>
    /// Events outside 640×480 are dropped. The selection test uses inclusive bounds and is applied
    /// only while bSelected is set.
    /// </summary>
    private void updateImage(Event e, int polarity)
    {
        if (((polarity == POL_POS_ONLY)&&(e.p == 0)) ||
           ((polarity == POL_NEG_ONLY)&&(e.p == 1)))
        {
            return;
        }
        if ((e.x < IMG_WIDTH) && (e.y < IMG_HEIGHT))
        {
            if ( bSelected 
                && e.x >= min_x && e.x <= max_x && e.y >= min_y && e.y <= max_y        // in the area
                ) {
                this.image[e.y, e.x] = (byte)(e.p | ATTR_SELECTED);
            }
            else {
                this.image[e.y, e.x] = e.p;
            }
        }
    }

    /// <summary>
    /// Keeps currTime's upper bits and replaces its low 34 bits with t. A t more than 32768 below
    /// the current low part counts as a wrap. Example: currTime 0x3FFFFFFF0 and t 0x20 gives
    /// 0x400000020. A t equal to or slightly below the low part leaves currTime unchanged.
    /// </summary>
    private void updateTime_34(UInt64 t)
    {
        UInt64 tLow = (currTime & 0x3FFFFFFFF);
        UInt64 tHigh = (currTime >> 34);
        if (t > tLow)
        {
            this.currTime = (tHigh << 34) | t;
        }
        else if ((long)t < (long)tLow - 32768)
        {
            this.currTime = ((tHigh + 1) << 34) | t;
        }
    }

    /// <summary>
    /// Same scheme at 24 bits. Example: currTime 0x1FFFF00 with t 0x100 gives 0x2000100 (wrap),
    /// while t 0xFFFE00 leaves it unchanged.
    /// </summary>
    private void updateTime_24(UInt32 t)
    {
        UInt32 tLow = (UInt32)(this.currTime & 0xFFFFFF);
        UInt32 tHigh = (UInt32)(this.currTime >> 24);
        if (t > tLow)
        {
            this.currTime = ((UInt64)tHigh << 24) | t;
        }
        else if ((long)t < (long)tLow - 32768)
        {
            this.currTime = ((UInt64)(tHigh + 1) << 24) | t;
        }
    }


    /// <summary>
    /// Decodes one EVT2.0 word. The time limit is checked after every word, including ignored
    /// types, so decoding can stop after an event word.
    /// </summary>
    public bool decodeSub_20(UInt32 d, UInt64 timeLimit, int polarity)
    {
        switch (d & EVT20_MASK)
        {
            case EVT20_OFF:
                // The low 6 timestamp bits come from the event word, and bits 6–33 come from the
                // last TIME_HIGH word. Example: word 0x10401005 is positive with low time 1, x 2,
                // y 5.
                this.e.t = (this.e.t & 0x3FFFFFFC0) | ((d & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                this.updateTime_34(this.e.t);
                this.e.x = (UInt16)((d & EVT20_X_MASK) >> EVT20_X_SFT);
                this.e.y = (UInt16)((d & EVT20_Y_MASK) >> EVT20_Y_SFT);
                this.e.p = 0;   // negative
                this.addEvent(this.e, polarity);
                this.updateImage( e, polarity);
                break;
            case EVT20_ON:
                this.e.t = (this.e.t & 0x3FFFFFFC0) | ((d & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                this.updateTime_34(this.e.t);
                this.e.x = (UInt16)((d & EVT20_X_MASK) >> EVT20_X_SFT);
                this.e.y = (UInt16)((d & EVT20_Y_MASK) >> EVT20_Y_SFT);
                this.e.p = 1;   // positive
                this.addEvent(this.e, polarity);
                this.updateImage(e, polarity);
                break;
            case EVT20_TIME_HIGH:
                // Sets bits 6–33 and clears the low 6, which the following event words fill in.
                this.e.t = (UInt64)(d & EVT20_HTIM_MASK) << 6;
                this.updateTime_34(this.e.t);
                break;
            case EXT20_TRIGGER:
            case EXT20_OTHERS:
            case EXT20_CONTINUED:
            default:
                break;
        }
        return currTime >= timeLimit;
    }


    public bool decodeUntilTime_20(byte[] rawData, UInt64 timeTo, int polarity)
    {
        if (rawData == null) return false;

        UInt32 evt;

        for (int i = currIndex; i < rawData.Length; i++)
        {
            // Little-endian assembly; byteCnt and prevData persist across calls and chunks, so a
            // word split at a chunk boundary is completed from the next chunk.
            this.prevData |= ((UInt64)rawData[i]) << (8 * this.byteCnt++);
            if (this.byteCnt == 4)
            {
                evt = (UInt32)this.prevData;
                this.prevData = 0;
                this.byteCnt = 0;
                if (decodeSub_20(evt, timeTo, polarity) == true)
                {
                    // Resume just after the word that reached the limit; events later in the chunk
                    // wait for the next call.
                    currIndex = (i + 1);
                    return true;
                }
            }
        }
        // Chunk exhausted: false tells decodeUntilTime to drop it.
        this.currIndex = 0;
        return false;
    }


    public bool decodeSub_21(UInt64 d, UInt64 timeLimit, int polarity)
    {
        switch (d & EVT21_MASK)
        {
            case EVT21_NEG:
                this.e.t = (this.e.t & 0x3FFFFFFC0) | ((d & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                this.updateTime_34(this.e.t);
                this.e.x = (UInt16)((d & EVT21_X_MASK) >> EVT21_X_SFT);
                this.e.y = (UInt16)((d & EVT21_Y_MASK) >> EVT21_Y_SFT);
                this.e.p = 0;   // negative
                // Copying leaves e.x at the base while e_based walks along the row.
                this.e_based.copy(e);
                // Each set mask bit i yields an event at base x + i. Example: base 100 and mask
                // 0b101 give events at x 100 and 102, and e_based.x ends at 132.
                for (int i = 0; i < 32; i++)
                {
                    if ((d & ((UInt64)1 << i)) != 0) {
                        this.addEvent(e_based, polarity);
                        this.updateImage(e_based, polarity);
                    }
                    this.e_based.x++;
                }
                break;
            case EVT21_POS:
                this.e.t = (this.e.t & 0x3FFFFFFC0) | ((d & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                this.updateTime_34(this.e.t);
                this.e.x = (UInt16)((d & EVT21_X_MASK) >> EVT21_X_SFT);
                this.e.y = (UInt16)((d & EVT21_Y_MASK) >> EVT21_Y_SFT);
                this.e.p = 1;   // positive
                this.e_based.copy(e);
                for (int i = 0; i < 32; i++)
                {
                    if ((d & ((UInt64)1 << i)) != 0) {
                        this.addEvent(e_based, polarity);
                        this.updateImage(e_based, polarity);
                    }
                    this.e_based.x++;
                }
                break;
            case EVT21_TIME_HIGH:
                // Bits 32–59 shifted down and then up by 6 form timestamp bits 6–33, with the low
                // 6 cleared.
                this.e.t = ((d & EVT21_HTIM_MASK) >> EVT21_HTIM_SFT) << 6;
                this.updateTime_34(this.e.t);
                break;
            case EXT21_TRIGGER:
            default:
                break;
        }

        return this.currTime >= timeLimit;
    }

    public bool decodeUntilTime_21(byte[] rawData, UInt64 timeTo, int polarity)
    {
        if (rawData == null) return false;

        UInt64 evt;

        for (int i = currIndex; i < rawData.Length; i++)
        {
            this.prevData |= ((UInt64)rawData[i]) << (8 * this.byteCnt++);
            if (this.byteCnt == 8)
            {
                evt = this.prevData;
                this.prevData = 0;
                this.byteCnt = 0;
                if (decodeSub_21(evt, timeTo, polarity) == true)
                {
                    currIndex = (i + 1);
                    return true;
                }
            }
        }
        this.currIndex = 0;
        return false;
    }





    /// <summary>
    /// Decodes one EVT3.0 word. It returns true only from time words, including continued ones, so
    /// decoding always stops right after a time update. Types without a case are ignored and leave
    /// prevCmd unchanged.
    /// </summary>
    public bool decodeSub_30(UInt16 d, UInt64 timeLimit, int polarity)
    {
        this.currCmd = (UInt16)(d & EVT30_MASK);
        switch (this.currCmd)
        {
            case EVT_ADDR_Y:
                this.e.y = (UInt16)(d & 0x7FF);
                this.prevCmd = this.currCmd;
                break;
            case EVT_ADDR_X:
                this.e.p = ((d & 0x0800) == 0) ? (byte)0 : (byte)1;
                this.e.x = (UInt16)(d & 0x7FF);
                this.addEvent(this.e, polarity);
                this.updateImage(e, polarity);
                this.prevCmd = this.currCmd;
                break;
            case VECT_BASE_X:
                this.e.p = ((d & 0x0800) == 0) ? (byte)0 : (byte)1;
                this.e.x = (UInt16)(d & 0x7FF);
                // This assigns the reference, so afterwards e_based and e are the same object and
                // the x advances in the vector cases also move e.x.
                this.e_based = this.e;
                this.prevCmd = this.currCmd;
                break;
            case VECT_12:
                for (int i = 0; i < 12; i++)
                {
                    // Example: base x 40 and word 0x4009 (bits 0 and 3) give events at x 40 and
                    // 43, leaving the base at 52 for a following vector word.
                    if ((d & (1 << i)) != 0) {
                        this.addEvent(e_based, polarity);
                        this.updateImage(e_based, polarity);
                    }
                    this.e_based.x++;
                }
                this.prevCmd = this.currCmd;
                break;
            case VECT_8:
                for (int i = 0; i < 8; i++)
                {
                    if ((d & (1 << i)) != 0) {
                        this.addEvent(e_based, polarity);
                        this.updateImage(e_based, polarity);
                    }
                    this.e_based.x++;
                }
                this.prevCmd = this.currCmd;
                break;
            case EVT_TIME_LOW:
                // Keeps bits 12–27 from the last TIME_HIGH and replaces the low 12 bits.
                this.e.t = (this.e.t & 0xFFFF000) | ((UInt64)d & 0xFFF);
                this.updateTime_24((UInt32)this.e.t);
                if (this.currTime >= timeLimit) return true;
                this.prevCmd = this.currCmd;
                break;
            case EVT_TIME_HIGH:
                // Sets timestamp bits 12–23 and clears the low 12.
                this.e.t = ((UInt64)d & 0xFFF) << 12;
                this.updateTime_24((UInt32)this.e.t);
                if (this.currTime >= timeLimit) return true;
                this.prevCmd = this.currCmd;
                break;
            case CONTINUED_4:
                // Rebuilds a word of the previous type; e.g. after a VECT_8, 0x7003 decodes as
                // 0x5003. prevCmd is only ever set to non-continuation types, so the recursion
                // goes one level deep.
                if (decodeSub_30((UInt16)(this.prevCmd | (d & 0xF)), timeLimit, polarity)) return true;
                break;
            case CONTINUED_12:
                if (decodeSub_30((UInt16)(this.prevCmd | (d & 0xFFF)), timeLimit, polarity)) return true;
                break;
            case EXT_TRIGGER:
                this.prevCmd = this.currCmd;
                break;
            case OTHERS:
                this.prevCmd = this.currCmd;
                break;
        }
        return false;
    }


    public bool decodeUntilTime_30(byte[] rawData, UInt64 timeTo, int polarity)
    {
        if (rawData == null) return false;

        UInt16 evt;

        for (int i = currIndex; i < rawData.Length; i++)
        {
            // Two bytes, low byte first, form one EVT3.0 word.
            this.prevData |= ((UInt64)rawData[i]) << (8 * this.byteCnt++);
            if (this.byteCnt == 2)
            {
                evt = (UInt16)this.prevData;
                this.prevData = 0;
                this.byteCnt = 0;
                if (decodeSub_30(evt, timeTo, polarity) == true)
                {
                    currIndex = (i + 1);
                    return true;
                }
            }
        }
        this.currIndex = 0;
        return false;
    }

    /// <summary>
    /// Decodes from the first queued chunk up to timeTo. It returns false both when the queue is
    /// empty and when a chunk ran out, so callers check isDataAvail and call again.
    /// </summary>
    public bool decodeUntilTime(UInt64 timeTo, int polarity)
    {
        if (this.rawDataList.Count == 0) return false;
        // Strictly past the limit: return true without decoding, so repeated calls for the same
        // time do nothing.
        if (this.currTime > timeTo) return true;

        byte[] rawData = rawDataList[0];
        bool ret = false;

        switch (this.format)
        {
            case FMT_EVT20: // Event format EVT2.0
                ret = decodeUntilTime_20(rawData, timeTo, polarity);
                break;
            case FMT_EVT21: // Event format EVT2.1
                ret = decodeUntilTime_21(rawData, timeTo, polarity);
                break;
            case FMT_EVT30: // Event format EVT3.0
                ret = decodeUntilTime_30(rawData, timeTo, polarity);
                break;
        }

        // when all data in current data chanks is used
        if (ret == false) {
            // An exhausted chunk, or any chunk under an unknown format, is removed here, so the
            // next call starts on the following chunk.
            this.rawDataList.RemoveAt(0);
            this.currIndex = 0;
        }

        return ret;
    }
}
