/*
 * Reports a fixed mock set of GNSS subscriptions: two types are listed as supported, but only RTX
 * counts as held. GetSubscription relies on HasSubscription and returns a new record running from
 * now to 30 days ahead, or null for any other type.
 */
using System;
using System.Collections.Generic;
using Brimeto.Ssi.Driver.MockGnss;
using Brimeto.Ssi.DriverCommon.Core.DialogElements;
using Brimeto.Ssi.DriverCommon.Core.listener;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.listener;
using Brimeto.Ssi.DriverCommon.Interfaces.Subscriptions;
using Brimeto.Ssi.Interfaces.Gnss.Subscriptions;
using Brimeto.Ssi.Interfaces.Subscriptions;

namespace Brimeto.Ssi.Driver.MockGnss.Features
{
    public class SsiSubscriptions : SsiSubscriptionsBase
    {
        public override IEnumerable<SubscriptionType> ListSupportedSubscriptionTypes()
        {
            // xFill is listed as supported, yet HasSubscription returns false for it, so
            // GetSubscription returns null.
            yield return SubscriptionTypeGnss.xFill;
            yield return SubscriptionTypeGnss.RTX;
        }

        public override bool HasSubscription(SubscriptionType subscriptionType)
        {
            return subscriptionType == SubscriptionTypeGnss.RTX;
        }

        public override ISubscription GetSubscription(SubscriptionType subscriptionType)
        {
            // DateTime.Now is read once for each date, so the two dates can be slightly more than
            // 30 days apart.
            return HasSubscription(subscriptionType)
                ? new Subscription(
                    subscriptionType: subscriptionType,
                    startDate: DateTime.Now,
                    endDate: DateTime.Now.AddDays(30),
                    licenseKey: ""
                )
                : null
                ;
        }
    }
}
