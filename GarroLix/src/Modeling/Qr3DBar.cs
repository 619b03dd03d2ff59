/*
 * Encodes the text as a QR code with QRCoder and turns it into a g3 mesh; QrMesh stays null until
 * Generate3DQrCode runs, which reads Depth at that moment.
 */
using GarroLix.Common;
using g3;
using QRCoder;

namespace GarroLix.Modeling
{
    public class Qr3DBar
    {
        private string _text;
        public double Depth { get; set; }

        public DMesh3 QrMesh { get; internal set; }

        /// <summary>
        /// Depth stays 0 here unless set before generating.
        /// </summary>
        public Qr3DBar(string text)
        {
            _text = text;
        }

        public Qr3DBar(string text, double d)
        {
            _text = text;
            Depth = d;
        }

        public void Generate3DQrCode()
        {
            // ECC level L gives the lowest error correction.
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(_text, QRCodeGenerator.ECCLevel.L))
            using (QRCode qrCode = new QRCode(qrCodeData))
            {
                QrMesh = qrCode.GetMesh(1, GarroLix.Common.Colors.Black, Depth);
            }
        }
    }
}
