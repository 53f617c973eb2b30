// Stand-in for the licence server's client, which checks simulator licences out of a licence
// server that cannot be reached here. Its checkout always refuses.
namespace AspenMultiCaseServices
{
    public class AspenMultiCaseService
    {
        public AspenMultiCaseService(bool initialize)
        {
        }

        public bool Nsa_Instance_Name_Flag { get; set; }

        public bool CheckOutLicense(string license, int tier)
        {
            return false;
        }

        public void ShutDown()
        {
        }
    }
}
