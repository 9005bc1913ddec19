/*
 * Holds a three-part firmware version and answers feature checks by comparing it. A version can be
 * read from three plain bytes or from two packed bytes. All parts zero means no version is known.
 */
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    public struct Firmware
    {
        private byte Main;
        private byte Middle;
        private byte Low;

        public void buildFromArray(byte[] TheData)
        {
            // A null array, or any length other than 2 or 3, leaves the stored version unchanged.
            if (TheData != null)
            {
                if (TheData.Length == 3)
                {
                    Main = (byte)(TheData[0] & 0xFF);
                    Middle = (byte)(TheData[1] & 0xFF);
                    Low = (byte)(TheData[2] & 0xFF);
                }
                else if (TheData.Length == 2)
                {
                    // The two-byte form packs the version as 5, 5 and 6 bits. For example, bytes
                    // 0x11, 0x82 give Main 2, Middle (1<<2)|2 = 6 and Low 2.
                    Main = (byte)(TheData[0] >> 3 & 0x1F);
                    Middle = (byte)((TheData[0] & 0x07) << 2 | (TheData[1] >> 6 & 3));
                    Low = (byte)(TheData[1] & 0x3F);
                }
            }
        }

        public void Reset() => Low = Middle = Main = 0;
        public bool IsValid => Main != 0 || Middle != 0 || Low != 0;
        public bool HasTemplates => true;
        public bool HasSceneKnxMap => true;
        /// <summary>
        /// True from version 1.2 upward. For example, 1.1 gives false and 2.0 gives true.
        /// </summary>
        public bool HasUserCodes => IsValid && (Main > 1 || (Main == 1 && Middle >= 2));
        public bool HasMdKeep => IsValid && (Main > 2 || (Main == 2 && Middle >= 2));
    }
}
