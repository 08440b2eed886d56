// Stand-in for the BU10 platform library. Its check stays in force: this machine is not the BU10
// platform, so BU10Project() answers false, always; no setting, file or date changes that.
namespace PELDATIXBU10
{
    public class GENERAL
    {
        public bool BU10Project()
        {
            return false;
        }
    }
}
