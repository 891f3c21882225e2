/*
 * Holds a BaseTool instance behind a private constructor.
 */
using voice_rec;
using System.Data.OleDb;
using System.Data.Odbc;


namespace voice_rec
{
    class DataHurry
    {
        private DataHurry()
        {
        }

        public BaseTool basetool = new BaseTool();
    }
}
