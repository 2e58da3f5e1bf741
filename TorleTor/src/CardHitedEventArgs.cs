/*
 * Carries the SydeRaRecord parsed from one card packet to CardHited subscribers; the record cannot
 * be replaced after construction.
 */
using System;

namespace TorleTor
{
    public class CardHitedEventArgs: EventArgs
    {
        private readonly SydeRaRecord _cardSpecification;

        public CardHitedEventArgs(SydeRaRecord rec)
        {
            _cardSpecification = rec;
        }

        public SydeRaRecord CardSpecification
        {
            get { return _cardSpecification; }
        }
    }
}
