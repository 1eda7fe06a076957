using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    public enum WindDirections
    {
        /// <summary>
        /// Numeric values 0 to 15 go clockwise in steps of 22.5 degrees; NULL is 16 and stands for
        /// no direction.
        /// </summary>
        N, // 1. N (North)
        NNE, // 2. N N E (North-North-East)
        NE, // 3. N E (North-East)
        ENE, // 4. E N E (East-North-East)
        E, // 5. E (East)
        ESE, // 6. E S E (East-South-East)
        SE, // 7. S E (South-East)
        SSE, // 8. S S E (South-South-East)
        S, // 9. S (South)
        SSW, // 10. S S W (South-South-West)
        SW, // 11. S W (South-West)
        WSW, // 12. W S W (West-South-West)
        W, // 13. W (West)
        WNW, // 14. W N W (West-North-West)
        NW, // 15. N W (North-West)
        NNW, // 16. N N W (North-North-West)
        NULL
    }
}
