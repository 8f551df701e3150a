/*
 * Done has the ObjectReady handler signature; it stores the delivered object and flags completion
 * for pollers.
 */
using System.Management;
namespace completionHandler {
    public class MyHandler {
        private volatile bool isComplete;
        private ManagementBaseObject returnObject;
        public void Done(object sender, ObjectReadyEventArgs e) {
            // The object is stored before the volatile flag is set, so a reader that sees
            // completion also sees the object.
            returnObject = e.NewObject;
            isComplete = true;
        }
        public bool IsComplete {
            get { return isComplete; }
        }
        public ManagementBaseObject ReturnObject {
            get { return returnObject; }
        }
    }
}
