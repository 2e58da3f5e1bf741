/*
 * Hardware subclass with no members of its own; everything is inherited.
 */
using System.Net.NetworkInformation;
using MR6100;

namespace TorleTor
{
    public class Reader : Hardware
    {

    }
}
