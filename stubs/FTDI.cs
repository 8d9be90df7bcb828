// Stand-in for FTD2XX_NET, the vendor's driver wrapper for the dock's FTDI USB chip, a device that
// is not here. No driver is present, so it reports no devices and every call that needs an open
// device fails; the dock's scan thread then keeps looking, as on a PC with no dock plugged in.
namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint ID;
            public string SerialNumber;
        }

        public class FT_XSERIES_EEPROM_STRUCTURE
        {
            public string Manufacturer;
            public string Description;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 0;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS ReadXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE ee)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBitMode(byte mask, byte bitMode)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetCOMPort(out string comPortName)
        {
            comPortName = null;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Close()
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }
    }
}
