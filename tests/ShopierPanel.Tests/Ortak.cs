/*
 * Shared by the tests: they run one at a time, since the program keeps its settings, session and
 * licence gate in static members. Each test opens its own profile, so mirrors don't mix.
 */
using System;
using ShopierPanel.Veri;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShopierPanel.Tests
{
    internal static class Ortak
    {
        public static Veritabani YeniDb()
        {
            return new Veritabani("test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        }
    }
}
