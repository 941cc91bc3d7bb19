/*
 * Defines Col, five value kinds pinned to explicit integer codes 0 through 4.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Microsoft.Win32;

namespace WELVOLIA.Api
{
    public enum Col { Text=0, Number=1, Money=2, Date=3, DateTime=4 }
}
