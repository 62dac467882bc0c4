/*
 * Configuration for one reader device linked to a client: serial port or IP connection, timing,
 * door and camera options, and a printer port. Several fields get defaults at construction:
 * CreateDate from the local clock, IsActive true and RoleTimeMs 250. Non-nullable strings without
 * initializers start null.
 */
namespace Business.Models
{
    public class ReaderKiosk1
    {
        public int Id { get; set; }
        public DateTime CreateDate { get; set; } = DateTime.Now;
        public string? ModuleName { get; set; } = "";
        public string? Description { get; set; }
        public int ClientId { get; set; }
        public bool IsActive { get; set; } = true;
        public string ReaderModel { get; set; }
        public string ReaderId { get; set; }
        public string ConnectionType { get; set; }
        public string ComPort { get; set; }
        public int ComPortBaudrate { get; set; }
        public int RoleTimeMs { get; set; } = 250;
        public string ConnectionPassword { get; set; }
        public string ConnectionIp { get; set; }
        public int? ConnectionIpPort { get; set; }
        public int? TimeOut { get; set; }
        public DateTime? UpdateDate { get; set; }
        public bool DoorOpeningIsActive { get; set; }
        public string ReaderType { get; set; } = "Kart";
        public bool IsSenkron { get; set; }
        public bool IsTakePhoto { get; set; }
        public string DoorWorkType { get; set; } = "Giriş";
        public string CameraIp { get; set; }
        public byte PanelId { get; set; }
        public string PrinterComPort { get; set; } = "";
        public virtual bool IsConnected { get; set; }
        public bool DetaultWindowsPrinter { get; set; } = false;
        public Guid GuidId { get; set; }

        /// <summary>
        /// Builds a log-style line from the current clock time, not CreateDate, followed by
        /// Description, ComPort and ConnectionIp. Null fields join as empty text, so two calls on
        /// the same object differ only in the time.
        /// </summary>
        public override string ToString()
        {
            return DateTime.Now.ToString() + ": " + Description + " " + ComPort + " " + ConnectionIp;
        }
    }
}
