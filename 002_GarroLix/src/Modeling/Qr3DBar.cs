using g3;
using GarroLix.Common;
using QRCoder;

namespace GarroLix.Modeling
{
    /// <summary>
    /// A QR code of the text as a solid relief, one module per mesh unit and Depth deep.
    /// </summary>
    public class Qr3DBar
    {
        private readonly string _text;
        public double Depth { get; set; }

        public DMesh3 QrMesh { get; internal set; }

        public Qr3DBar(string text, double depth)
        {
            _text = text;
            Depth = depth;
        }

        public void Generate3DQrCode()
        {
            // ECC level L gives the smallest grid for a given text.
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(_text, QRCodeGenerator.ECCLevel.L))
            using (QRCode qrCode = new QRCode(qrCodeData))
            {
                QrMesh = qrCode.GetMesh(1, Colors.Black, Depth);
            }
        }
    }
}
