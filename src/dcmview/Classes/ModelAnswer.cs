/*
 * Holds one answer-card entry: the numbered item fields, the candidate details, three groups of
 * nullable checkbox flags, and text summaries built from those flags. The class only stores
 * values, and nothing here keeps the summaries in step with the flags.
 */
namespace dcmview.Classes
{
    class ModelAnswer
    {
        int _ID;
        string _BH;
        string _CZ;
        string _BZ;
        /// <summary>
        /// Nullable because the answer window copies CheckBox.IsChecked into these directly, and
        /// that property is bool?. A null value would stand for an indeterminate box.
        /// </summary>
        bool? _HF1;
        bool? _HF2;
        bool? _HF3;
        bool? _HJ1;
        bool? _HJ2;
        bool? _HJ3;
        bool? _HJ4;
        bool? _SH1;
        bool? _SH2;
        bool? _SH3;
        bool? _SH4;
        bool? _SH5;
        string _PJ;
        string _KHH;
        string _XM;
        string _SFZ;
        /// <summary>
        /// Derived summary texts. Once built, later changes to the matching flags do not update
        /// them.
        /// </summary>
        string _HF;
        string _HJ;
        string _SH;
        /// <summary>
        /// Flags start false rather than null, strings start null, and ID starts at 0 until a
        /// number is assigned.
        /// </summary>
        public ModelAnswer()
        {
            _ID = 0;
            _BH = null;
            _CZ = null;
            _BZ = null;
            _HF1 = false;
            _HF2 = false;
            _HF3 = false;
            _HJ1 = false;
            _HJ2 = false;
            _HJ3 = false;
            _HJ4 = false;
            _SH1 = false;
            _SH2 = false;
            _SH3 = false;
            _SH4 = false;
            _SH5 = false;
            _PJ = null;
            _KHH = null;
            _XM = null;
            _SFZ = null;
            _HF = null;
            _HJ = null;
            _SH = null;
        }

        /// <summary>
        /// The answer window sets this to the entry's 1-based position in its list.
        /// </summary>
        public int ID { get => _ID; set => _ID = value; }
        public string BH { get => _BH; set => _BH = value; }
        public string CZ { get => _CZ; set => _CZ = value; }
        public string BZ { get => _BZ; set => _BZ = value; }
        public bool? HF1 { get => _HF1; set => _HF1 = value; }
        public bool? HF2 { get => _HF2; set => _HF2 = value; }
        public bool? HF3 { get => _HF3; set => _HF3 = value; }
        public bool? HJ1 { get => _HJ1; set => _HJ1 = value; }
        public bool? HJ2 { get => _HJ2; set => _HJ2 = value; }
        public bool? HJ3 { get => _HJ3; set => _HJ3 = value; }
        public bool? HJ4 { get => _HJ4; set => _HJ4 = value; }
        public bool? SH1 { get => _SH1; set => _SH1 = value; }
        public bool? SH2 { get => _SH2; set => _SH2 = value; }
        public bool? SH3 { get => _SH3; set => _SH3 = value; }
        public bool? SH4 { get => _SH4; set => _SH4 = value; }
        public bool? SH5 { get => _SH5; set => _SH5 = value; }
        public string PJ { get => _PJ; set => _PJ = value; }
        public string KHH { get => _KHH; set => _KHH = value; }
        public string XM { get => _XM; set => _XM = value; }
        public string SFZ { get => _SFZ; set => _SFZ = value; }
        public string HF { get => _HF; set => _HF = value; }
        public string HJ { get => _HJ; set => _HJ = value; }
        public string SH { get => _SH; set => _SH = value; }
    }
}
