/*
 * Holds print layout parameters for a card: card size, one image box, and two text strings, each
 * with a start and end point, font size, weight, family and alignment. Every value, including the
 * numeric ones, is a public string field, so callers must parse coordinates and sizes themselves
 * and handle null.
 */
namespace ExternalServices.Model.Device
{
    public class CardLayoutDetails
    {
        public string CardLayoutName;
        public string CardSizeXParam;
        public string CardSizeYParam;
        public string ImageXCoOrdinate;
        public string ImageYCoOrdinate;
        public string ImageWidth;
        public string ImageHeight;
        public string String1StartXCoOrdinate;
        public string String1StartYCoOrdinate;
        public string String1EndXCoOrdinate;
        public string String1EndYCoOrdinate;
        public string String1FontSize;
        public string String1FontWeight;
        public string String1FontFamily;
        public string String1TextAlignment;
        public string String2StartXCoOrdinate;
        public string String2StartYCoOrdinate;
        public string String2EndXCoOrdinate;
        public string String2EndYCoOrdinate;
        public string String2FontSize;
        public string String2FontWeight;
        public string String2FontFamily;
        public string String2TextAlignment;
    }
}
