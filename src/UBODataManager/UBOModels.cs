/*
 * Field holders passed between DataManager methods: configuration identities, one source record
 * and one destination row. Their strings start empty, not null.
 */
namespace UBODataManager
{
    public class UBOconfigurations
    {
        public string UserOneIdentity = "";
        public string UserTwoIdentity = "";
        public string UBOAdminIdentity = "";
    }

    public class UBOSFRecord
    {
        public int nRecordId;
        public string strQuatefenStatus = "";
        public string strGivenName = "";
        public string strFamilyName = "";
        public string strAmendment = "";
    }

    public class UBOSecuredData
    {
        public string QuatefenID = "";
        public string Name = "";
        public string SFID = "";
        public string SecuredData = "";
    }
}
