/*
 * Runs the EVC device calls in the order the viewer uses them (open, query, connect, start, read,
 * stop, close) and decodes each read into an EventBase. Every ReadData is expected to bring one
 * more time step holding a single moving dot. After decoding, copying the image and purging
 * events, exactly one positive and one negative pixel remain. The closing steps check that reads
 * after Stop come back empty, reads after UsbClose fail, and the device opens again.
 */
using System;
using Xunit;

// EBViewer's live view as open_camera, btn_start_Click, thread_data and btn_stop_Click drive it, on the camera stand-in.
public class LiveViewTests
{
    const ulong StandInTimeStep = 1000;     // us of the stand-in's sensor clock a ReadData
    const int StandInDotY = 240;

    [Fact]
    public void LiveViewShowsTheCameraDotAndReconnects()
    {
        EVC evc = new EVC();

        // open_camera
        Assert.True(evc.UsbOpen());
        Assert.True(evc.GetDeviceInfo(out string makerStr, out string productStr));
        Assert.NotEmpty(makerStr);
        Assert.NotEmpty(productStr);
        Assert.True(evc.GetSpeed(out int speed));
        Assert.Equal(EVC.HIGH_SPEED, speed);
        Assert.True(evc.GetSerialNumber(out string serialNumberStr));
        Assert.Equal(8, serialNumberStr.Length);
        Assert.True(evc.Connect());

        // btn_start_Click
        Assert.True(evc.Start());
        EventBase ev = new EventBase(2);
        ev.resetDecoder(2);
        byte[,] copiedImage = new byte[480, 640];

        // thread_data
        for (ulong call = 1; call <= 5; call++) {
            // The limit sits half a step past the read's last time, so for call 3 it is 3500 and
            // currTime ends at 3000.
            ulong targetTime = call * StandInTimeStep + StandInTimeStep / 2;
            Assert.True(evc.ReadData(out byte[] data));
            Assert.NotEmpty(data);
            ev.addRawData(data);
            ev.decodeUntilTime(targetTime, 0);
            ev.moveImage(copiedImage);
            ev.purgeEvent();

            Assert.Equal(call * StandInTimeStep, ev.currTime);
            int x = (int)call;
            Assert.Equal(EventBase.ATTR_POSITIVE, copiedImage[StandInDotY, x]);
            Assert.Equal(EventBase.ATTR_NEGATIVE, copiedImage[StandInDotY, x - 1]);
            int marked = 0;
            foreach (byte pixel in copiedImage) {
                if (pixel != EventBase.ATTR_NONE) marked++;
            }
            // Only two marked pixels means nothing from earlier reads stays in the copied image.
            Assert.Equal(2, marked);
        }

        // btn_stop_Click: no more data, then the camera is closed and opened again
        Assert.True(evc.Stop());
        Assert.True(evc.ReadData(out byte[] none));
        Assert.Empty(none);
        evc.UsbClose();
        Assert.False(evc.ReadData(out _));
        Assert.True(evc.UsbOpen());
        // A second UsbOpen while the device is already open fails.
        Assert.False(evc.UsbOpen());
        Assert.True(evc.GetSpeed(out speed));
        evc.UsbClose();
    }
}
