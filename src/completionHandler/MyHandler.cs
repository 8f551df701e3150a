using System.Management;
namespace completionHandler {
    public class MyHandler {
        private bool isComplete;
        private ManagementBaseObject returnObject;
        /// <summary>
        /// Wired to ObjectReady. ReturnObject stays null until Done first runs; each later call
        /// replaces it.
        /// </summary>
        public void Done(object sender, ObjectReadyEventArgs e) {
            isComplete = true;
            returnObject = e.NewObject;
        }
        public bool IsComplete {
            get { return isComplete; }
        }
        public ManagementBaseObject ReturnObject {
            get { return returnObject; }
        }
    }
}
