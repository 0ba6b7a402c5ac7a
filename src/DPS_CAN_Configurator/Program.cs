/*
 * Starts the Windows Forms application: it turns on visual styles, fills a Lang object with
 * localized strings from the project resources, and hands that object to the main form. Lang is
 * only a set of public string fields whose names double as resource keys, and LoadLang fills them
 * by reflection. Model groups the parameter, production-settings and user-settings structs for
 * data-contract serialization, alongside two DataTable arrays.
 */
namespace DPS_CAN_Configurator
{
    using System.Data;
    using System.Resources;
    using System.Runtime.Serialization;
    using System.Windows.Forms;
    using DPS_CAN_Configurator.Properties;
    using interaction_with_equipment.Equipment;
    using interaction_with_equipment.Equipment.Operation.J1939;

    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [System.STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Both rendering calls must come before any window exists, because
            // SetCompatibleTextRenderingDefault throws once a window has been created.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(LoadLang()));
        }

        /// <summary>
        /// Заполняет Lang строками из ресурсов: имя поля - ключ строки
        /// </summary>
        public static Lang LoadLang()
        {
            Lang lang = new Lang();
            ResourceManager rm = Resources.ResourceManager;
            // GetFields returns the public fields, so each Lang field is looked up by its own
            // name. A key missing from the resources makes GetString return null, which leaves
            // that field null.
            foreach (var field in typeof(Lang).GetFields())
                field.SetValue(lang, rm.GetString(field.Name));
            return lang;
        }
    }

    /// <summary>
    /// Renaming or adding a field here needs a resource string with exactly the same name, or the
    /// field stays null after LoadLang.
    /// </summary>
    public class Lang
    {
        public string DeviceType;
        public string SerialNumber;
        public string ConfigurationVersion;
        public string FirmwareVersion;
        public string ProtocolVersion;
        public string HardwareVersion;
        public string CalibrationDate;
        public string UpThrDDS;
        public string LowThrDDS;
        public string UpThrDPS;
        public string LowThrDPS;
        public string UpThrTenzo;
        public string LowThrTenzo;
        public string Pressure;
        public string CodeADC;
        public string Load;
        public string Angle;
        public string Temp;
        public string Kg;
        public string kPa;
        public string rad;
        public string Table;
        public string Error;
        public string Success;
        public string SaveFile;
        public string ReadFile;
        public string ErrorCOMport;
        public string ErrorFormat;
        public string Access;
        public string WriteProdSettings;
        public string WriteUserSettings;
        public string WriteParam;
        public string WriteTable;
        public string SuccessSave;
        public string LoadProdSettings;
        public string ReadUserSetiings;
        public string ReadParam;
        public string ReadTable;
        public string SuccessRead;
        public string Multiple;
        public string Reset;
        public string Update;
    }

    [DataContract] public class Model
    {

        [DataMember]public ParametrJ1939 Parametr;
        [DataMember]public ProdSettingsJ1939 ProdSettings;
        [DataMember]public UserSettingsJ1939 UserSettings;
        /// <summary>
        /// Without DataMember, Table and Table_ are skipped by the data-contract serializer and
        /// come back null after deserialization.
        /// </summary>
        public DataTable[] Table;
        public DataTable[] Table_;
    }



}
