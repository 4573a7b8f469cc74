/*
 * Gives the loyalty engine a guest's active magnet cards, each turned into an engine card with its
 * track and number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarimex.Pos.Domain;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Context.OperatorInterfaces;
using NHibernate;

namespace Quarimex.Pos.Host
{
    public class QuarimexPosMagnetCardOperator : IMagnetCardOperator
    {
        private readonly ISession session;

        public QuarimexPosMagnetCardOperator(ISession session) => this.session = session;

        public IList<MagnetCard> GetMagnetCards(Guid guestId) => Repositories.MagnetCard.GetActiveCardsByGuest(session, guestId)
            .Select(Convert).ToList();

        /// <summary>
        /// Only the track and number are carried over into the engine's card type.
        /// </summary>
        private static MagnetCard Convert(Domain.BO.MagnetCard card) => new MagnetCard(card.Track, card.Number);
    }
}
