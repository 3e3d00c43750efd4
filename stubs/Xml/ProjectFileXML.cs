// Replacement for the CAD's project-file schema (ProjectFileXML): the treatment of a .dentalProject file with its patient, technician and practice, as XmlSerializer classes.
namespace ProjectFileXML
{
    /// <summary>
    /// The treatment (element &lt;Treatment&gt;, the root of a .dentalProject file or an element inside it; see
    /// DentalData.DentalProjectImporter): who the case is for and who made it.
    /// </summary>
    public class Treatment
    {
        public Patient Patient { get; set; }
        public Technician Technician { get; set; }
        public Practice Practice { get; set; }
    }

    public class Patient
    {
        public string PatientName { get; set; }
        public string PatientFirstName { get; set; }
    }

    public class Technician
    {
        public string TechnicianName { get; set; }
        public string TechnicianFirstName { get; set; }
    }

    public class Practice
    {
        public string PracticeName { get; set; }
    }
}
