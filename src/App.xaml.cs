/*
 * Declares the WPF application class; its constructor adds no startup logic.
 */
namespace HL7MllpTool {
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        public App() {
        }
    }
}
