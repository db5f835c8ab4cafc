/*
 * Plain holder for one model entry. It has two integer fields, ID and Qtype, and string fields for
 * sizes, names, two inputs and coordinates. Every field has get and set accessors with no
 * validation.
 */
namespace dcmview.Classes
{
    public class ModelInfo
    {
        int _Qtype;
        string _Qsize;
        string _TypeName;
        string _Qthick;
        string _PicName;
        int _ID;
        string _Ping;

        string _InputA;
        string _InputB;

        string _Coordinates;

        /// <summary>
        /// Every string starts null and both integers start at 0, so readers must treat null as not
        /// yet set.
        /// </summary>
        public ModelInfo()
        {
            _ID = 0;
            _TypeName = null;
            _PicName = null;
            _Qthick = null;
            _Ping = null;
            _Qsize = null;
            _Qtype = 0;
            _InputA = null;
            _InputB = null;
            _Coordinates = null;
        }

        public int Qtype { get => _Qtype; set => _Qtype = value; }
        public string Qsize { get => _Qsize; set => _Qsize = value; }
        public string TypeName { get => _TypeName; set => _TypeName = value; }
        public string Qthick { get => _Qthick; set => _Qthick = value; }
        public string PicName { get => _PicName; set => _PicName = value; }
        public int ID { get => _ID; set => _ID = value; }
        public string Ping { get => _Ping; set => _Ping = value; }
        public string InputA { get => _InputA; set => _InputA = value; }
        public string InputB { get => _InputB; set => _InputB = value; }
        public string Coordinates { get => _Coordinates; set => _Coordinates = value; }
    }
}
