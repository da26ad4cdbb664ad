/*
 * Appends a trace entry to a fixed file under the Windows temp folder when given an object array
 * whose first element is not null; any other input is ignored. The private methods in the region
 * hold call patterns, and all but Test and Test1 have empty bodies.
 */
using System.IO; 

namespace Instrumenter
{
    public class Tracer1
    {

        public void Log( object data )
        {
            object[] objs = data as object[];

            if ( objs == null ) return;

            object thisObj = objs[0];

            if ( thisObj == null ) return;

            string path = @"c:\windows\temp\inj.txt";
            // CreateText handles the first write and AppendText later ones, so earlier entries are
            // kept.
            if (!File.Exists(path))
            {
                // Create a file to write to.
                using (StreamWriter sw = File.CreateText(path))
                {
                    WriteToFile(objs, sw);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(path))
                {
                    WriteToFile(objs, sw);
                }

            }
        }

       private void WriteToFile(object[] source, StreamWriter sw)
       {
            sw.WriteLine("from Tracer");
            // ToString on an object array gives its type name, so each entry is "from Tracer"
            // followed by that name rather than the array's elements.
            sw.WriteLine(source.ToString());
        }

        #region code for LCG emitting code

        private void Log(object thisObj, object arg1, object arg2, object stringobj)
        {}

        private void Test(object arg1, object arg2)
        {
            Log(this, arg1, arg2, "test");

            WriteToFile( new object[] { arg1 }, null  );
            finishLog();
        }

        private void Test1(object arg1, object arg2)
        {
            Log(  new object[] { this, arg1, arg2, "test"});
        }

        private void finishLog()
        {
        }

        private void callSomeFunction()
        {
        }

        #endregion code for LCG emitting code
    }    
}
