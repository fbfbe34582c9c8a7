/*
 * Opens a FileStream and retries each IOException after a 100 ms pause, up to eleven attempts in
 * all. A FileNotFoundException is rethrown at once.
 */
using System.IO;
using System.Threading;

namespace MagSiteLib {
  public class SafeFileStream {
    public static FileStream CreateFileStream (
      string path ,
      FileMode mode ,
      FileAccess access ,
      FileShare share
    )
    {
      int trialCount = 0;
      for ( ;;) {
        try {
          return new FileStream( path , mode , access , share );
        } catch ( FileNotFoundException ) {
          throw;
        } catch ( IOException ) {
          trialCount++;
          if ( trialCount > 10 ) {
            throw;
          }
        }

        Thread.Sleep( 100 );
      }
    }
  }

}
