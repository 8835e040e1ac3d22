/*
 * Exception that carries the base station it concerns; the constructor passes the message on and
 * stores the station unchanged.
 */
using System;

namespace Mivanix.EslControl
{
    public class BaseStationException : Exception
    {
        public EslBaseStation BaseStation { get; set; }
        public BaseStationException ( string message, EslBaseStation BaseStation ) : base ( message ) { this.BaseStation = BaseStation; }
    }
}
