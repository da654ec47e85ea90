/*
 * Carries a single association ID string, which can also be replaced after construction.
 */
namespace BravaRaAPI {
    public class DllAssociation {        
        public DllAssociation(string inAssociationID) {
            AssociationId = inAssociationID;
        }

        public string AssociationId { get; set; }
    }
}
