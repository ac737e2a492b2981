/*
 * Lazily creates one shared FileLogger on first access to Instance; the class has no other fields
 * and no methods.
 */
namespace GalriVik
{
    public class FileLogger
    {
        private static FileLogger _instance;
        public static FileLogger Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FileLogger();
                }
                return _instance;
            }
        }

        public FileLogger()
        {
        }
    }
}
