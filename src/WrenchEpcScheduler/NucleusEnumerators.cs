/*
 * Holds the numeric codes the scheduler passes around: the object types mail is fetched for, the
 * gateway's success and failure results, and the correspondence document type and operations given
 * with filing calls.
 */
namespace WrenchEpcScheduler
{
    public class NucleusEnumerators
    {
        //Object types that own fetched mail, as SaveMailDetails compares them
        public enum ProcessType
        {
            PROJECT = 5,
            SITEENGG = 10
        }

        public enum ReturnCode_Nucleus
        {
            Failure = -1,
            Success = 1
        }

        public class Document
        {
            public enum DocumentType
            {
                Correspondence = 2
            }

            public enum Operations
            {
                Create = 1,
                Release = 6
            }
        }
    }
}
