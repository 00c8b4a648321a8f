/*
 * Exposes numbered static accessors that each return the string held in one fixed slot of Cache,
 * and only when that slot reads null fall back to whatever cud returns for three integer
 * constants. In every method the slot index, the first argument passed to cud and the number in
 * the method's name are one value, running from 365 through 728 with no gap, so accessor N reads
 * slot N alone. No accessor calls another, and none of them assigns to Cache, so the only state
 * they share is Cache itself and whatever cud does. The second and third constants of neighbouring
 * methods often chain together arithmetically, as traced in the comments below.
 */
namespace App.Resources
{
    internal partial class StringTable
    {
        /// <summary>
        /// The ?? operator evaluates Cache[0x16d] first and calls cud only if that read is null, so
        /// on a hit cud never runs and its arguments are never looked at. If the slot is still null
        /// on a later call, cud is reached again, because nothing in this method stores its result.
        /// </summary>
        public static string GetCachedString365()
        {
            // Worked chain: 0x3189 is 12681 and 0x1c is 28, and their sum, 12709 or 0x31a5, is
            // exactly the second argument used by GetCachedString366. Editing one of these two
            // constants alone breaks that match with the neighbouring method, so any change has to
            // be checked against the next call as well.
            return Cache[0x16d] ?? cud(0x16d, 0x3189, 0x1c);
        }

        public static string GetCachedString366()
        {
            // The chain continues here: 0x31a5 plus 0x1f (31) gives 0x31c4, which is the second
            // argument of GetCachedString367.
            return Cache[0x16e] ?? cud(0x16e, 0x31a5, 0x1f);
        }

        public static string GetCachedString367()
        {
            // 0x31c4 plus 0x3b gives 0x31ff, but the next call in this low-valued run, in
            // GetCachedString369, passes 0x3205. The sums do not always land on a neighbour's
            // value, so no constant may be worked out from the one before it; each has to be read
            // exactly as written.
            return Cache[0x16f] ?? cud(0x16f, 0x31c4, 0x3b);
        }

        public static string GetCachedString368()
        {
            // The second argument 0x8da5 stands well above the 0x3xxx values on either side. It
            // belongs to a separate run: 0x8da5 plus 8 gives 0x8dad, the value GetCachedString371
            // passes, and that high run keeps chaining through methods 481, 517, 568, 656, 722 and
            // 723.
            return Cache[0x170] ?? cud(0x170, 0x8da5, 8);
        }

        public static string GetCachedString369()
        {
            return Cache[0x171] ?? cud(0x171, 0x3205, 0x2e);
        }

        public static string GetCachedString370()
        {
            // Here the slot index is written in decimal as 370, which equals 0x172, the hex form
            // the neighbouring methods would use. Cache and cud still get the same number, and the
            // sum 0x3233 plus 4 gives 0x3237.
            return Cache[370] ?? cud(370, 0x3233, 4);
        }

        public static string GetCachedString371()
        {
            // Next link of the high run: 0x8dad plus 0xd (13) gives 0x8dba, the second argument of
            // GetCachedString481, so 110 methods separate this link from the next.
            return Cache[0x173] ?? cud(0x173, 0x8dad, 0xd);
        }

        public static string GetCachedString372()
        {
            // 0x323e plus 0x27 (39) gives 0x3265, which GetCachedString373 passes. From this
            // method through GetCachedString382 every sum of second and third argument equals the
            // next method's second argument, ending with 0x33ac plus 5 giving 0x33b1 for
            // GetCachedString383.
            return Cache[0x174] ?? cud(0x174, 0x323e, 0x27);
        }

        public static string GetCachedString373()
        {
            // A third argument of 1 is the smallest this file passes to cud; only
            // GetCachedString520 passes it as well. The sum still moves on by one, from 0x3265 to
            // 0x3266, the value GetCachedString374 uses.
            return Cache[0x175] ?? cud(0x175, 0x3265, 1);
        }

        public static string GetCachedString374()
        {
            return Cache[0x176] ?? cud(0x176, 0x3266, 2);
        }

        public static string GetCachedString375()
        {
            return Cache[0x177] ?? cud(0x177, 0x3268, 4);
        }

        public static string GetCachedString376()
        {
            return Cache[0x178] ?? cud(0x178, 0x326c, 4);
        }

        public static string GetCachedString377()
        {
            return Cache[0x179] ?? cud(0x179, 0x3270, 0x12);
        }

        public static string GetCachedString378()
        {
            return Cache[0x17a] ?? cud(0x17a, 0x3282, 0x38);
        }

        public static string GetCachedString379()
        {
            return Cache[0x17b] ?? cud(0x17b, 0x32ba, 0x1d);
        }

        public static string GetCachedString380()
        {
            return Cache[380] ?? cud(380, 0x32d7, 0x16);
        }

        public static string GetCachedString381()
        {
            // 0xbf is 191, larger than any other third argument in these methods; 0x32ed plus 0xbf
            // gives 0x33ac, the second argument of GetCachedString382.
            return Cache[0x17d] ?? cud(0x17d, 0x32ed, 0xbf);
        }

        public static string GetCachedString382()
        {
            return Cache[0x17e] ?? cud(0x17e, 0x33ac, 5);
        }

        public static string GetCachedString383()
        {
            return Cache[0x17f] ?? cud(0x17f, 0x33b1, 8);
        }

        /// <summary>
        /// Although declared public and static, this accessor, like every method in the class, has
        /// internal effective accessibility because StringTable itself is internal.
        /// </summary>
        public static string GetCachedString384()
        {
            // 0x33b9 plus 0x61 (97) gives 0x341a, which GetCachedString385 passes as its second
            // argument.
            return Cache[0x180] ?? cud(0x180, 0x33b9, 0x61);
        }

        public static string GetCachedString385()
        {
            return Cache[0x181] ?? cud(0x181, 0x341a, 0x37);
        }

        public static string GetCachedString386()
        {
            return Cache[0x182] ?? cud(0x182, 0x3451, 0x4f);
        }

        public static string GetCachedString387()
        {
            return Cache[0x183] ?? cud(0x183, 0x34a0, 8);
        }

        public static string GetCachedString388()
        {
            return Cache[0x184] ?? cud(0x184, 0x34a8, 0x23);
        }

        public static string GetCachedString389()
        {
            return Cache[0x185] ?? cud(0x185, 0x34cb, 8);
        }

        public static string GetCachedString390()
        {
            return Cache[390] ?? cud(390, 0x34d3, 0x69);
        }

        public static string GetCachedString391()
        {
            return Cache[0x187] ?? cud(0x187, 0x353c, 8);
        }

        public static string GetCachedString392()
        {
            return Cache[0x188] ?? cud(0x188, 0x3544, 0x51);
        }

        /// <summary>
        /// Since slots 365 through 728 are each read by one accessor here, Cache must accept every
        /// index up to 728. The left operand of ?? is evaluated first, so a read that Cache cannot
        /// serve fails before cud is called.
        /// </summary>
        public static string GetCachedString393()
        {
            return Cache[0x189] ?? cud(0x189, 0x3595, 0x36);
        }

        public static string GetCachedString394()
        {
            return Cache[0x18a] ?? cud(0x18a, 0x35cb, 8);
        }

        public static string GetCachedString395()
        {
            return Cache[0x18b] ?? cud(0x18b, 0x35d3, 0x47);
        }

        public static string GetCachedString396()
        {
            return Cache[0x18c] ?? cud(0x18c, 0x361a, 0x4e);
        }

        public static string GetCachedString397()
        {
            return Cache[0x18d] ?? cud(0x18d, 0x3668, 8);
        }

        public static string GetCachedString398()
        {
            // 0x3670 plus 0x79 (121) gives 0x36e9, the second argument of GetCachedString399. The
            // same third argument 0x79 appears again in methods 409, 688 and 698 with different
            // second arguments, so an equal third value does not make two calls alike.
            return Cache[0x18e] ?? cud(0x18e, 0x3670, 0x79);
        }

        public static string GetCachedString399()
        {
            // The third argument is the decimal literal 12, which equals 0xc; 0x36e9 plus 12 gives
            // 0x36f5, the value GetCachedString400 passes.
            return Cache[0x18f] ?? cud(0x18f, 0x36e9, 12);
        }

        public static string GetCachedString400()
        {
            return Cache[0x190] ?? cud(0x190, 0x36f5, 0x1b);
        }

        public static string GetCachedString401()
        {
            return Cache[0x191] ?? cud(0x191, 0x3710, 20);
        }

        public static string GetCachedString402()
        {
            return Cache[0x192] ?? cud(0x192, 0x3724, 14);
        }

        public static string GetCachedString403()
        {
            return Cache[0x193] ?? cud(0x193, 0x3732, 0x4a);
        }

        /// <summary>
        /// This method, like the rest, only reads Cache[0x194]. Whether that slot ever holds a
        /// non-null value depends on whatever writes Cache, since no code in these accessors does.
        /// </summary>
        public static string GetCachedString404()
        {
            return Cache[0x194] ?? cud(0x194, 0x377c, 8);
        }

        public static string GetCachedString405()
        {
            return Cache[0x195] ?? cud(0x195, 0x3784, 0x65);
        }

        public static string GetCachedString406()
        {
            return Cache[0x196] ?? cud(0x196, 0x37e9, 8);
        }

        public static string GetCachedString407()
        {
            return Cache[0x197] ?? cud(0x197, 0x37f1, 0x9c);
        }

        public static string GetCachedString408()
        {
            return Cache[0x198] ?? cud(0x198, 0x388d, 0x11);
        }

        public static string GetCachedString409()
        {
            return Cache[0x199] ?? cud(0x199, 0x389e, 0x79);
        }

        public static string GetCachedString410()
        {
            // The index is written 0x19a while the first argument to cud is written 410; both
            // equal 410. If either spelling is edited, the two must stay equal, or the method
            // would read one slot yet pass cud a different number. Here 0x3917 plus 0x4b (75)
            // gives 0x3962 for GetCachedString411.
            return Cache[0x19a] ?? cud(410, 0x3917, 0x4b);
        }

        public static string GetCachedString411()
        {
            return Cache[0x19b] ?? cud(0x19b, 0x3962, 8);
        }

        public static string GetCachedString412()
        {
            return Cache[0x19c] ?? cud(0x19c, 0x396a, 0x66);
        }

        public static string GetCachedString413()
        {
            return Cache[0x19d] ?? cud(0x19d, 0x39d0, 8);
        }

        public static string GetCachedString414()
        {
            return Cache[0x19e] ?? cud(0x19e, 0x39d8, 0x16);
        }

        public static string GetCachedString415()
        {
            return Cache[0x19f] ?? cud(0x19f, 0x39ee, 8);
        }

        public static string GetCachedString416()
        {
            return Cache[0x1a0] ?? cud(0x1a0, 0x39f6, 0x4b);
        }

        public static string GetCachedString417()
        {
            return Cache[0x1a1] ?? cud(0x1a1, 0x3a41, 0x24);
        }

        public static string GetCachedString418()
        {
            return Cache[0x1a2] ?? cud(0x1a2, 0x3a65, 0x1f);
        }

        public static string GetCachedString419()
        {
            return Cache[0x1a3] ?? cud(0x1a3, 0x3a84, 0x15);
        }

        public static string GetCachedString420()
        {
            // The decimal 30 equals 0x1e; 0x3a99 plus 0x1e gives 0x3ab7, the second argument of
            // GetCachedString421.
            return Cache[0x1a4] ?? cud(0x1a4, 0x3a99, 30);
        }

        public static string GetCachedString421()
        {
            return Cache[0x1a5] ?? cud(0x1a5, 0x3ab7, 0x31);
        }

        public static string GetCachedString422()
        {
            return Cache[0x1a6] ?? cud(0x1a6, 0x3ae8, 0x23);
        }

        public static string GetCachedString423()
        {
            return Cache[0x1a7] ?? cud(0x1a7, 0x3b0b, 0x6c);
        }

        public static string GetCachedString424()
        {
            return Cache[0x1a8] ?? cud(0x1a8, 0x3b77, 0x2f);
        }

        public static string GetCachedString425()
        {
            return Cache[0x1a9] ?? cud(0x1a9, 0x3ba6, 50);
        }

        public static string GetCachedString426()
        {
            return Cache[0x1aa] ?? cud(0x1aa, 0x3bd8, 0x24);
        }

        public static string GetCachedString427()
        {
            return Cache[0x1ab] ?? cud(0x1ab, 0x3bfc, 0x6d);
        }

        public static string GetCachedString428()
        {
            return Cache[0x1ac] ?? cud(0x1ac, 0x3c69, 0x2a);
        }

        public static string GetCachedString429()
        {
            return Cache[0x1ad] ?? cud(0x1ad, 0x3c93, 0x40);
        }

        public static string GetCachedString430()
        {
            // 430 is the decimal form of 0x1ae, used for both the slot and cud. 0x3cd3 plus 12
            // gives 0x3cdf, which GetCachedString431 passes, and that method in turn adds 12 to
            // reach 0x3ceb.
            return Cache[430] ?? cud(430, 0x3cd3, 12);
        }

        public static string GetCachedString431()
        {
            return Cache[0x1af] ?? cud(0x1af, 0x3cdf, 12);
        }

        public static string GetCachedString432()
        {
            return Cache[0x1b0] ?? cud(0x1b0, 0x3ceb, 0x24);
        }

        public static string GetCachedString433()
        {
            return Cache[0x1b1] ?? cud(0x1b1, 0x3d0f, 12);
        }

        public static string GetCachedString434()
        {
            return Cache[0x1b2] ?? cud(0x1b2, 0x3d1b, 0x38);
        }

        public static string GetCachedString435()
        {
            return Cache[0x1b3] ?? cud(0x1b3, 0x3d53, 12);
        }

        public static string GetCachedString436()
        {
            return Cache[0x1b4] ?? cud(0x1b4, 0x3d5f, 0x33);
        }

        public static string GetCachedString437()
        {
            return Cache[0x1b5] ?? cud(0x1b5, 0x3d92, 12);
        }

        public static string GetCachedString438()
        {
            return Cache[0x1b6] ?? cud(0x1b6, 0x3d9e, 0x33);
        }

        public static string GetCachedString439()
        {
            return Cache[0x1b7] ?? cud(0x1b7, 0x3dd1, 0x44);
        }

        public static string GetCachedString440()
        {
            // Cache is indexed with 0x1b8 and cud is given 440; they are the same value. 0x3e15
            // plus 0x1e (30) gives 0x3e33, the value GetCachedString441 passes.
            return Cache[0x1b8] ?? cud(440, 0x3e15, 0x1e);
        }

        public static string GetCachedString441()
        {
            return Cache[0x1b9] ?? cud(0x1b9, 0x3e33, 8);
        }

        public static string GetCachedString442()
        {
            return Cache[0x1ba] ?? cud(0x1ba, 0x3e3b, 0x3f);
        }

        public static string GetCachedString443()
        {
            return Cache[0x1bb] ?? cud(0x1bb, 0x3e7a, 0x40);
        }

        public static string GetCachedString444()
        {
            return Cache[0x1bc] ?? cud(0x1bc, 0x3eba, 0x42);
        }

        /// <summary>
        /// On a hit this method returns the very reference stored in Cache[0x1bd], so repeated
        /// calls give back the same string object for as long as that slot is left unchanged.
        /// </summary>
        public static string GetCachedString445()
        {
            return Cache[0x1bd] ?? cud(0x1bd, 0x3efc, 13);
        }

        public static string GetCachedString446()
        {
            return Cache[0x1be] ?? cud(0x1be, 0x3f09, 11);
        }

        public static string GetCachedString447()
        {
            return Cache[0x1bf] ?? cud(0x1bf, 0x3f14, 4);
        }

        public static string GetCachedString448()
        {
            return Cache[0x1c0] ?? cud(0x1c0, 0x3f18, 0x11);
        }

        public static string GetCachedString449()
        {
            return Cache[0x1c1] ?? cud(0x1c1, 0x3f29, 0x17);
        }

        public static string GetCachedString450()
        {
            return Cache[0x1c2] ?? cud(0x1c2, 0x3f40, 15);
        }

        public static string GetCachedString451()
        {
            return Cache[0x1c3] ?? cud(0x1c3, 0x3f4f, 14);
        }

        public static string GetCachedString452()
        {
            return Cache[0x1c4] ?? cud(0x1c4, 0x3f5d, 8);
        }

        public static string GetCachedString453()
        {
            // The third argument 140 is decimal for 0x8c. 0x3f65 plus 0x8c gives 0x3ff1, which is
            // the second argument of GetCachedString454.
            return Cache[0x1c5] ?? cud(0x1c5, 0x3f65, 140);
        }

        public static string GetCachedString454()
        {
            return Cache[0x1c6] ?? cud(0x1c6, 0x3ff1, 0x1f);
        }

        public static string GetCachedString455()
        {
            return Cache[0x1c7] ?? cud(0x1c7, 0x4010, 8);
        }

        public static string GetCachedString456()
        {
            return Cache[0x1c8] ?? cud(0x1c8, 0x4018, 0x72);
        }

        public static string GetCachedString457()
        {
            return Cache[0x1c9] ?? cud(0x1c9, 0x408a, 8);
        }

        public static string GetCachedString458()
        {
            return Cache[0x1ca] ?? cud(0x1ca, 0x4092, 0x6a);
        }

        public static string GetCachedString459()
        {
            return Cache[0x1cb] ?? cud(0x1cb, 0x40fc, 8);
        }

        public static string GetCachedString460()
        {
            // 460 equals 0x1cc and serves as both slot and first argument. 0x4104 plus 0x59 (89)
            // gives 0x415d, the value GetCachedString461 passes.
            return Cache[460] ?? cud(460, 0x4104, 0x59);
        }

        public static string GetCachedString461()
        {
            return Cache[0x1cd] ?? cud(0x1cd, 0x415d, 8);
        }

        public static string GetCachedString462()
        {
            return Cache[0x1ce] ?? cud(0x1ce, 0x4165, 0x76);
        }

        public static string GetCachedString463()
        {
            return Cache[0x1cf] ?? cud(0x1cf, 0x41db, 8);
        }

        public static string GetCachedString464()
        {
            return Cache[0x1d0] ?? cud(0x1d0, 0x41e3, 0x71);
        }

        public static string GetCachedString465()
        {
            return Cache[0x1d1] ?? cud(0x1d1, 0x4254, 8);
        }

        public static string GetCachedString466()
        {
            return Cache[0x1d2] ?? cud(0x1d2, 0x425c, 0x4a);
        }

        public static string GetCachedString467()
        {
            return Cache[0x1d3] ?? cud(0x1d3, 0x42a6, 0x51);
        }

        public static string GetCachedString468()
        {
            return Cache[0x1d4] ?? cud(0x1d4, 0x42f7, 0x35);
        }

        public static string GetCachedString469()
        {
            return Cache[0x1d5] ?? cud(0x1d5, 0x432c, 0x26);
        }

        public static string GetCachedString470()
        {
            return Cache[0x1d6] ?? cud(0x1d6, 0x4352, 10);
        }

        public static string GetCachedString471()
        {
            return Cache[0x1d7] ?? cud(0x1d7, 0x435c, 40);
        }

        public static string GetCachedString472()
        {
            return Cache[0x1d8] ?? cud(0x1d8, 0x4384, 0x12);
        }

        public static string GetCachedString473()
        {
            return Cache[0x1d9] ?? cud(0x1d9, 0x4396, 0x1d);
        }

        public static string GetCachedString474()
        {
            return Cache[0x1da] ?? cud(0x1da, 0x43b3, 0x7d);
        }

        public static string GetCachedString475()
        {
            return Cache[0x1db] ?? cud(0x1db, 0x4430, 0x47);
        }

        public static string GetCachedString476()
        {
            return Cache[0x1dc] ?? cud(0x1dc, 0x4477, 0x2e);
        }

        public static string GetCachedString477()
        {
            return Cache[0x1dd] ?? cud(0x1dd, 0x44a5, 0x2e);
        }

        public static string GetCachedString478()
        {
            return Cache[0x1de] ?? cud(0x1de, 0x44d3, 0x5b);
        }

        public static string GetCachedString479()
        {
            return Cache[0x1df] ?? cud(0x1df, 0x452e, 20);
        }

        public static string GetCachedString480()
        {
            return Cache[0x1e0] ?? cud(0x1e0, 0x4542, 0x13);
        }

        public static string GetCachedString481()
        {
            // Next link of the high run: 0x8dba plus 5 gives 0x8dbf, which GetCachedString517
            // passes. The low run does not close around this method: GetCachedString480 sums
            // 0x4542 and 0x13 to 0x4555, yet GetCachedString482 starts at 0x4558.
            return Cache[0x1e1] ?? cud(0x1e1, 0x8dba, 5);
        }

        public static string GetCachedString482()
        {
            // 0x4558 plus 0x11 (17) gives 0x4569, which GetCachedString483 passes, and that method
            // adds 2 to reach 0x456b for GetCachedString484.
            return Cache[0x1e2] ?? cud(0x1e2, 0x4558, 0x11);
        }

        public static string GetCachedString483()
        {
            return Cache[0x1e3] ?? cud(0x1e3, 0x4569, 2);
        }

        public static string GetCachedString484()
        {
            return Cache[0x1e4] ?? cud(0x1e4, 0x456b, 10);
        }

        public static string GetCachedString485()
        {
            return Cache[0x1e5] ?? cud(0x1e5, 0x4575, 0x40);
        }

        public static string GetCachedString486()
        {
            return Cache[0x1e6] ?? cud(0x1e6, 0x45b5, 0x3f);
        }

        public static string GetCachedString487()
        {
            return Cache[0x1e7] ?? cud(0x1e7, 0x45f4, 0x33);
        }

        public static string GetCachedString488()
        {
            return Cache[0x1e8] ?? cud(0x1e8, 0x4627, 0x81);
        }

        public static string GetCachedString489()
        {
            return Cache[0x1e9] ?? cud(0x1e9, 0x46a8, 0x1b);
        }

        public static string GetCachedString490()
        {
            return Cache[0x1ea] ?? cud(0x1ea, 0x46c3, 0x6f);
        }

        public static string GetCachedString491()
        {
            return Cache[0x1eb] ?? cud(0x1eb, 0x4732, 7);
        }

        public static string GetCachedString492()
        {
            return Cache[0x1ec] ?? cud(0x1ec, 0x4739, 0x22);
        }

        public static string GetCachedString493()
        {
            return Cache[0x1ed] ?? cud(0x1ed, 0x475b, 0x1d);
        }

        public static string GetCachedString494()
        {
            return Cache[0x1ee] ?? cud(0x1ee, 0x4778, 0x1d);
        }

        public static string GetCachedString495()
        {
            return Cache[0x1ef] ?? cud(0x1ef, 0x4795, 0x2d);
        }

        public static string GetCachedString496()
        {
            return Cache[0x1f0] ?? cud(0x1f0, 0x47c2, 0x3d);
        }

        public static string GetCachedString497()
        {
            return Cache[0x1f1] ?? cud(0x1f1, 0x47ff, 0x40);
        }

        public static string GetCachedString498()
        {
            return Cache[0x1f2] ?? cud(0x1f2, 0x483f, 0x70);
        }

        public static string GetCachedString499()
        {
            return Cache[0x1f3] ?? cud(0x1f3, 0x48af, 0x26);
        }

        public static string GetCachedString500()
        {
            // 500 equals 0x1f4. 0x48d5 plus 0x26 (38) gives 0x48fb, which is what
            // GetCachedString501 passes. GetCachedString499 also passes 0x26, so equal third
            // arguments can sit side by side while their second arguments differ.
            return Cache[500] ?? cud(500, 0x48d5, 0x26);
        }

        public static string GetCachedString501()
        {
            return Cache[0x1f5] ?? cud(0x1f5, 0x48fb, 0x16);
        }

        public static string GetCachedString502()
        {
            return Cache[0x1f6] ?? cud(0x1f6, 0x4911, 0x3f);
        }

        public static string GetCachedString503()
        {
            return Cache[0x1f7] ?? cud(0x1f7, 0x4950, 40);
        }

        public static string GetCachedString504()
        {
            return Cache[0x1f8] ?? cud(0x1f8, 0x4978, 0x39);
        }

        public static string GetCachedString505()
        {
            return Cache[0x1f9] ?? cud(0x1f9, 0x49b1, 0x16);
        }

        public static string GetCachedString506()
        {
            return Cache[0x1fa] ?? cud(0x1fa, 0x49c7, 0x2f);
        }

        public static string GetCachedString507()
        {
            return Cache[0x1fb] ?? cud(0x1fb, 0x49f6, 70);
        }

        public static string GetCachedString508()
        {
            return Cache[0x1fc] ?? cud(0x1fc, 0x4a3c, 0x22);
        }

        public static string GetCachedString509()
        {
            return Cache[0x1fd] ?? cud(0x1fd, 0x4a5e, 0x2e);
        }

        public static string GetCachedString510()
        {
            // The slot 510 is 0x1fe in hex. 0x4a8c plus 14 gives 0x4a9a, the second argument of
            // GetCachedString511.
            return Cache[510] ?? cud(510, 0x4a8c, 14);
        }

        public static string GetCachedString511()
        {
            return Cache[0x1ff] ?? cud(0x1ff, 0x4a9a, 10);
        }

        public static string GetCachedString512()
        {
            return Cache[0x200] ?? cud(0x200, 0x4aa4, 12);
        }

        public static string GetCachedString513()
        {
            // 0x93 is 147, one of the larger third arguments here; 0x4ab0 plus 0x93 gives 0x4b43,
            // which GetCachedString514 passes.
            return Cache[0x201] ?? cud(0x201, 0x4ab0, 0x93);
        }

        public static string GetCachedString514()
        {
            return Cache[0x202] ?? cud(0x202, 0x4b43, 11);
        }

        public static string GetCachedString515()
        {
            return Cache[0x203] ?? cud(0x203, 0x4b4e, 4);
        }

        public static string GetCachedString516()
        {
            return Cache[0x204] ?? cud(0x204, 0x4b52, 0x2e);
        }

        public static string GetCachedString517()
        {
            // The high run goes on: 0x8dbf plus 0x2e (46) gives 0x8ded, which GetCachedString568
            // passes. In the low run, GetCachedString516 sums 0x4b52 and 0x2e to 0x4b80, but
            // GetCachedString518 starts at 0x4b94.
            return Cache[0x205] ?? cud(0x205, 0x8dbf, 0x2e);
        }

        public static string GetCachedString518()
        {
            return Cache[0x206] ?? cud(0x206, 0x4b94, 12);
        }

        public static string GetCachedString519()
        {
            return Cache[0x207] ?? cud(0x207, 0x4ba0, 90);
        }

        public static string GetCachedString520()
        {
            // Third argument 1 again, as in GetCachedString373: 0x4bfa plus 1 gives 0x4bfb, which
            // GetCachedString521 passes.
            return Cache[0x208] ?? cud(0x208, 0x4bfa, 1);
        }

        public static string GetCachedString521()
        {
            return Cache[0x209] ?? cud(0x209, 0x4bfb, 0x12);
        }

        public static string GetCachedString522()
        {
            return Cache[0x20a] ?? cud(0x20a, 0x4c0d, 0x13);
        }

        public static string GetCachedString523()
        {
            return Cache[0x20b] ?? cud(0x20b, 0x4c20, 4);
        }

        public static string GetCachedString524()
        {
            return Cache[0x20c] ?? cud(0x20c, 0x4c24, 0x21);
        }

        public static string GetCachedString525()
        {
            return Cache[0x20d] ?? cud(0x20d, 0x4c45, 0x22);
        }

        public static string GetCachedString526()
        {
            return Cache[0x20e] ?? cud(0x20e, 0x4c67, 0x11);
        }

        /// <summary>
        /// A new accessor has to use a slot that no other method reads. Two accessors sharing a
        /// slot would both return whatever non-null value that slot holds, whatever their cud
        /// arguments were.
        /// </summary>
        public static string GetCachedString527()
        {
            return Cache[0x20f] ?? cud(0x20f, 0x4c78, 50);
        }

        public static string GetCachedString528()
        {
            return Cache[0x210] ?? cud(0x210, 0x4caa, 0x30);
        }

        public static string GetCachedString529()
        {
            return Cache[0x211] ?? cud(0x211, 0x4cda, 0x27);
        }

        public static string GetCachedString530()
        {
            return Cache[0x212] ?? cud(0x212, 0x4d01, 0x25);
        }

        public static string GetCachedString531()
        {
            return Cache[0x213] ?? cud(0x213, 0x4d26, 0x15);
        }

        public static string GetCachedString532()
        {
            return Cache[0x214] ?? cud(0x214, 0x4d3b, 0x2f);
        }

        public static string GetCachedString533()
        {
            return Cache[0x215] ?? cud(0x215, 0x4d6a, 0x2f);
        }

        public static string GetCachedString534()
        {
            return Cache[0x216] ?? cud(0x216, 0x4d99, 0x30);
        }

        public static string GetCachedString535()
        {
            return Cache[0x217] ?? cud(0x217, 0x4dc9, 0x3e);
        }

        public static string GetCachedString536()
        {
            return Cache[0x218] ?? cud(0x218, 0x4e07, 0x36);
        }

        public static string GetCachedString537()
        {
            return Cache[0x219] ?? cud(0x219, 0x4e3d, 8);
        }

        public static string GetCachedString538()
        {
            return Cache[0x21a] ?? cud(0x21a, 0x4e45, 0x2f);
        }

        public static string GetCachedString539()
        {
            return Cache[0x21b] ?? cud(0x21b, 0x4e74, 0x23);
        }

        public static string GetCachedString540()
        {
            return Cache[0x21c] ?? cud(0x21c, 0x4e97, 0x15);
        }

        public static string GetCachedString541()
        {
            return Cache[0x21d] ?? cud(0x21d, 0x4eac, 0x44);
        }

        public static string GetCachedString542()
        {
            return Cache[0x21e] ?? cud(0x21e, 0x4ef0, 0x35);
        }

        public static string GetCachedString543()
        {
            return Cache[0x21f] ?? cud(0x21f, 0x4f25, 5);
        }

        public static string GetCachedString544()
        {
            return Cache[0x220] ?? cud(0x220, 0x4f2a, 0x15);
        }

        public static string GetCachedString545()
        {
            return Cache[0x221] ?? cud(0x221, 0x4f3f, 0x3d);
        }

        public static string GetCachedString546()
        {
            return Cache[0x222] ?? cud(0x222, 0x4f7c, 8);
        }

        public static string GetCachedString547()
        {
            return Cache[0x223] ?? cud(0x223, 0x4f84, 0x17);
        }

        public static string GetCachedString548()
        {
            return Cache[0x224] ?? cud(0x224, 0x4f9b, 5);
        }

        public static string GetCachedString549()
        {
            return Cache[0x225] ?? cud(0x225, 0x4fa0, 0x41);
        }

        public static string GetCachedString550()
        {
            return Cache[0x226] ?? cud(0x226, 0x4fe1, 9);
        }

        public static string GetCachedString551()
        {
            return Cache[0x227] ?? cud(0x227, 0x4fea, 0x58);
        }

        public static string GetCachedString552()
        {
            return Cache[0x228] ?? cud(0x228, 0x5042, 0x5e);
        }

        public static string GetCachedString553()
        {
            return Cache[0x229] ?? cud(0x229, 0x50a0, 0x2f);
        }

        public static string GetCachedString554()
        {
            return Cache[0x22a] ?? cud(0x22a, 0x50cf, 0x1d);
        }

        public static string GetCachedString555()
        {
            return Cache[0x22b] ?? cud(0x22b, 0x50ec, 0x13);
        }

        public static string GetCachedString556()
        {
            return Cache[0x22c] ?? cud(0x22c, 0x50ff, 0x2a);
        }

        public static string GetCachedString557()
        {
            return Cache[0x22d] ?? cud(0x22d, 0x5129, 0x30);
        }

        public static string GetCachedString558()
        {
            return Cache[0x22e] ?? cud(0x22e, 0x5159, 0x38);
        }

        public static string GetCachedString559()
        {
            return Cache[0x22f] ?? cud(0x22f, 0x5191, 0x27);
        }

        public static string GetCachedString560()
        {
            return Cache[0x230] ?? cud(0x230, 0x51b8, 0x36);
        }

        public static string GetCachedString561()
        {
            return Cache[0x231] ?? cud(0x231, 0x51ee, 0x25);
        }

        public static string GetCachedString562()
        {
            return Cache[0x232] ?? cud(0x232, 0x5213, 0x2c);
        }

        public static string GetCachedString563()
        {
            return Cache[0x233] ?? cud(0x233, 0x523f, 0x24);
        }

        public static string GetCachedString564()
        {
            return Cache[0x234] ?? cud(0x234, 0x5263, 20);
        }

        public static string GetCachedString565()
        {
            return Cache[0x235] ?? cud(0x235, 0x5277, 0x2b);
        }

        public static string GetCachedString566()
        {
            return Cache[0x236] ?? cud(0x236, 0x52a2, 6);
        }

        public static string GetCachedString567()
        {
            // 0x52a8 plus 3 gives 0x52ab. The next low-run call, in GetCachedString569, starts at
            // 0x52b0, because GetCachedString568 between them passes a high-run value.
            return Cache[0x237] ?? cud(0x237, 0x52a8, 3);
        }

        public static string GetCachedString568()
        {
            // High-run link: 0x8ded plus 8 gives 0x8df5, the second argument of
            // GetCachedString656.
            return Cache[0x238] ?? cud(0x238, 0x8ded, 8);
        }

        public static string GetCachedString569()
        {
            // 0x52b0 plus 6 gives 0x52b6, yet GetCachedString570 passes 0x52c5, so the low run
            // does not close at this point.
            return Cache[0x239] ?? cud(0x239, 0x52b0, 6);
        }

        public static string GetCachedString570()
        {
            return Cache[0x23a] ?? cud(0x23a, 0x52c5, 0x1a);
        }

        public static string GetCachedString571()
        {
            return Cache[0x23b] ?? cud(0x23b, 0x52df, 0x2d);
        }

        public static string GetCachedString572()
        {
            return Cache[0x23c] ?? cud(0x23c, 0x530c, 0x29);
        }

        public static string GetCachedString573()
        {
            return Cache[0x23d] ?? cud(0x23d, 0x5335, 0x51);
        }

        public static string GetCachedString574()
        {
            return Cache[0x23e] ?? cud(0x23e, 0x5386, 0x49);
        }

        public static string GetCachedString575()
        {
            return Cache[0x23f] ?? cud(0x23f, 0x53cf, 0x63);
        }

        public static string GetCachedString576()
        {
            return Cache[0x240] ?? cud(0x240, 0x5432, 0x1d);
        }

        public static string GetCachedString577()
        {
            return Cache[0x241] ?? cud(0x241, 0x544f, 0x1d);
        }

        public static string GetCachedString578()
        {
            return Cache[0x242] ?? cud(0x242, 0x546c, 0x27);
        }

        public static string GetCachedString579()
        {
            return Cache[0x243] ?? cud(0x243, 0x5493, 0x12);
        }

        public static string GetCachedString580()
        {
            return Cache[0x244] ?? cud(0x244, 0x54a5, 0x12);
        }

        public static string GetCachedString581()
        {
            return Cache[0x245] ?? cud(0x245, 0x54b7, 0x1d);
        }

        public static string GetCachedString582()
        {
            return Cache[0x246] ?? cud(0x246, 0x54d4, 0x20);
        }

        public static string GetCachedString583()
        {
            return Cache[0x247] ?? cud(0x247, 0x54f4, 0x20);
        }

        public static string GetCachedString584()
        {
            return Cache[0x248] ?? cud(0x248, 0x5514, 0x2c);
        }

        public static string GetCachedString585()
        {
            return Cache[0x249] ?? cud(0x249, 0x5540, 0x2c);
        }

        public static string GetCachedString586()
        {
            return Cache[0x24a] ?? cud(0x24a, 0x556c, 30);
        }

        public static string GetCachedString587()
        {
            return Cache[0x24b] ?? cud(0x24b, 0x558a, 30);
        }

        public static string GetCachedString588()
        {
            return Cache[0x24c] ?? cud(0x24c, 0x55a8, 0x1d);
        }

        public static string GetCachedString589()
        {
            return Cache[0x24d] ?? cud(0x24d, 0x55c5, 0x24);
        }

        public static string GetCachedString590()
        {
            return Cache[0x24e] ?? cud(0x24e, 0x55e9, 0x2b);
        }

        public static string GetCachedString591()
        {
            return Cache[0x24f] ?? cud(0x24f, 0x5614, 0x2b);
        }

        public static string GetCachedString592()
        {
            return Cache[0x250] ?? cud(0x250, 0x563f, 0x1f);
        }

        public static string GetCachedString593()
        {
            return Cache[0x251] ?? cud(0x251, 0x565e, 0x1f);
        }

        public static string GetCachedString594()
        {
            return Cache[0x252] ?? cud(0x252, 0x567d, 30);
        }

        public static string GetCachedString595()
        {
            return Cache[0x253] ?? cud(0x253, 0x569b, 30);
        }

        public static string GetCachedString596()
        {
            return Cache[0x254] ?? cud(0x254, 0x56b9, 0x36);
        }

        public static string GetCachedString597()
        {
            return Cache[0x255] ?? cud(0x255, 0x56ef, 0x36);
        }

        public static string GetCachedString598()
        {
            return Cache[0x256] ?? cud(0x256, 0x5725, 70);
        }

        public static string GetCachedString599()
        {
            return Cache[0x257] ?? cud(0x257, 0x576b, 0x44);
        }

        public static string GetCachedString600()
        {
            // 0x57af plus 0x20 (32) gives 0x57cf for GetCachedString601, which adds the same 0x20
            // to reach 0x57ef for GetCachedString602.
            return Cache[0x258] ?? cud(0x258, 0x57af, 0x20);
        }

        public static string GetCachedString601()
        {
            return Cache[0x259] ?? cud(0x259, 0x57cf, 0x20);
        }

        public static string GetCachedString602()
        {
            return Cache[0x25a] ?? cud(0x25a, 0x57ef, 0x33);
        }

        public static string GetCachedString603()
        {
            return Cache[0x25b] ?? cud(0x25b, 0x5822, 0x33);
        }

        public static string GetCachedString604()
        {
            return Cache[0x25c] ?? cud(0x25c, 0x5855, 0x38);
        }

        public static string GetCachedString605()
        {
            return Cache[0x25d] ?? cud(0x25d, 0x588d, 50);
        }

        public static string GetCachedString606()
        {
            return Cache[0x25e] ?? cud(0x25e, 0x58bf, 50);
        }

        public static string GetCachedString607()
        {
            return Cache[0x25f] ?? cud(0x25f, 0x58f1, 0x37);
        }

        public static string GetCachedString608()
        {
            // 0x5928 plus 4 gives 0x592c for GetCachedString609, which adds 4 again to get 0x5930,
            // the value GetCachedString610 passes.
            return Cache[0x260] ?? cud(0x260, 0x5928, 4);
        }

        public static string GetCachedString609()
        {
            return Cache[0x261] ?? cud(0x261, 0x592c, 4);
        }

        public static string GetCachedString610()
        {
            return Cache[0x262] ?? cud(0x262, 0x5930, 11);
        }

        public static string GetCachedString611()
        {
            return Cache[0x263] ?? cud(0x263, 0x593b, 15);
        }

        public static string GetCachedString612()
        {
            return Cache[0x264] ?? cud(0x264, 0x594a, 15);
        }

        public static string GetCachedString613()
        {
            return Cache[0x265] ?? cud(0x265, 0x5959, 0x15);
        }

        public static string GetCachedString614()
        {
            return Cache[0x266] ?? cud(0x266, 0x596e, 9);
        }

        public static string GetCachedString615()
        {
            return Cache[0x267] ?? cud(0x267, 0x5977, 9);
        }

        public static string GetCachedString616()
        {
            return Cache[0x268] ?? cud(0x268, 0x5980, 0x44);
        }

        public static string GetCachedString617()
        {
            return Cache[0x269] ?? cud(0x269, 0x59c4, 0x41);
        }

        public static string GetCachedString618()
        {
            return Cache[0x26a] ?? cud(0x26a, 0x5a05, 0x32);
        }

        public static string GetCachedString619()
        {
            return Cache[0x26b] ?? cud(0x26b, 0x5a37, 0x17);
        }

        public static string GetCachedString620()
        {
            return Cache[0x26c] ?? cud(0x26c, 0x5a4e, 10);
        }

        public static string GetCachedString621()
        {
            return Cache[0x26d] ?? cud(0x26d, 0x5a58, 0x11);
        }

        public static string GetCachedString622()
        {
            return Cache[0x26e] ?? cud(0x26e, 0x5a69, 14);
        }

        public static string GetCachedString623()
        {
            return Cache[0x26f] ?? cud(0x26f, 0x5a77, 9);
        }

        public static string GetCachedString624()
        {
            return Cache[0x270] ?? cud(0x270, 0x5a80, 0x12);
        }

        public static string GetCachedString625()
        {
            return Cache[0x271] ?? cud(0x271, 0x5a92, 0x2d);
        }

        public static string GetCachedString626()
        {
            return Cache[0x272] ?? cud(0x272, 0x5abf, 3);
        }

        public static string GetCachedString627()
        {
            return Cache[0x273] ?? cud(0x273, 0x5ac2, 8);
        }

        public static string GetCachedString628()
        {
            return Cache[0x274] ?? cud(0x274, 0x5aca, 0x27);
        }

        public static string GetCachedString629()
        {
            return Cache[0x275] ?? cud(0x275, 0x5af1, 10);
        }

        public static string GetCachedString630()
        {
            return Cache[0x276] ?? cud(0x276, 0x5afb, 8);
        }

        public static string GetCachedString631()
        {
            return Cache[0x277] ?? cud(0x277, 0x5b03, 0x45);
        }

        public static string GetCachedString632()
        {
            return Cache[0x278] ?? cud(0x278, 0x5b48, 0x6c);
        }

        public static string GetCachedString633()
        {
            return Cache[0x279] ?? cud(0x279, 0x5bb4, 70);
        }

        public static string GetCachedString634()
        {
            return Cache[0x27a] ?? cud(0x27a, 0x5bfa, 0x19);
        }

        public static string GetCachedString635()
        {
            // 0x5c13 plus 4 gives 0x5c17, but GetCachedString636 passes 0x5c20, so this is another
            // point where the sum does not reach the neighbour's value.
            return Cache[0x27b] ?? cud(0x27b, 0x5c13, 4);
        }

        public static string GetCachedString636()
        {
            return Cache[0x27c] ?? cud(0x27c, 0x5c20, 10);
        }

        public static string GetCachedString637()
        {
            return Cache[0x27d] ?? cud(0x27d, 0x5c2a, 7);
        }

        public static string GetCachedString638()
        {
            return Cache[0x27e] ?? cud(0x27e, 0x5c31, 0x58);
        }

        public static string GetCachedString639()
        {
            return Cache[0x27f] ?? cud(0x27f, 0x5c89, 0x55);
        }

        public static string GetCachedString640()
        {
            return Cache[0x280] ?? cud(0x280, 0x5cde, 0x2b);
        }

        public static string GetCachedString641()
        {
            return Cache[0x281] ?? cud(0x281, 0x5d09, 0x2e);
        }

        public static string GetCachedString642()
        {
            return Cache[0x282] ?? cud(0x282, 0x5d37, 0x44);
        }

        public static string GetCachedString643()
        {
            return Cache[0x283] ?? cud(0x283, 0x5d7b, 0x29);
        }

        public static string GetCachedString644()
        {
            return Cache[0x284] ?? cud(0x284, 0x5da4, 0x53);
        }

        public static string GetCachedString645()
        {
            return Cache[0x285] ?? cud(0x285, 0x5df7, 0x31);
        }

        public static string GetCachedString646()
        {
            return Cache[0x286] ?? cud(0x286, 0x5e28, 0x37);
        }

        public static string GetCachedString647()
        {
            return Cache[0x287] ?? cud(0x287, 0x5e5f, 0x39);
        }

        public static string GetCachedString648()
        {
            return Cache[0x288] ?? cud(0x288, 0x5e98, 0x34);
        }

        public static string GetCachedString649()
        {
            return Cache[0x289] ?? cud(0x289, 0x5ecc, 0x2a);
        }

        public static string GetCachedString650()
        {
            return Cache[0x28a] ?? cud(0x28a, 0x5ef6, 0x20);
        }

        public static string GetCachedString651()
        {
            return Cache[0x28b] ?? cud(0x28b, 0x5f16, 0x16);
        }

        public static string GetCachedString652()
        {
            return Cache[0x28c] ?? cud(0x28c, 0x5f2c, 7);
        }

        public static string GetCachedString653()
        {
            return Cache[0x28d] ?? cud(0x28d, 0x5f33, 0x29);
        }

        public static string GetCachedString654()
        {
            return Cache[0x28e] ?? cud(0x28e, 0x5f5c, 0x2f);
        }

        public static string GetCachedString655()
        {
            // 0x5f8b plus 3 gives 0x5f8e, while GetCachedString657 starts at 0x5f95, after the
            // high-run value that GetCachedString656 passes.
            return Cache[0x28f] ?? cud(0x28f, 0x5f8b, 3);
        }

        public static string GetCachedString656()
        {
            // High-run link: 0x8df5 plus 0xa (10) gives 0x8dff, the second argument of
            // GetCachedString722.
            return Cache[0x290] ?? cud(0x290, 0x8df5, 0xa);
        }

        public static string GetCachedString657()
        {
            return Cache[0x291] ?? cud(0x291, 0x5f95, 8);
        }

        public static string GetCachedString658()
        {
            return Cache[0x292] ?? cud(0x292, 0x5f9d, 0x35);
        }

        public static string GetCachedString659()
        {
            return Cache[0x293] ?? cud(0x293, 0x5fd2, 7);
        }

        public static string GetCachedString660()
        {
            return Cache[0x294] ?? cud(0x294, 0x5fd9, 6);
        }

        public static string GetCachedString661()
        {
            return Cache[0x295] ?? cud(0x295, 0x5fdf, 0x2d);
        }

        public static string GetCachedString662()
        {
            return Cache[0x296] ?? cud(0x296, 0x600c, 0x3a);
        }

        public static string GetCachedString663()
        {
            return Cache[0x297] ?? cud(0x297, 0x6046, 9);
        }

        public static string GetCachedString664()
        {
            return Cache[0x298] ?? cud(0x298, 0x604f, 0x2b);
        }

        public static string GetCachedString665()
        {
            return Cache[0x299] ?? cud(0x299, 0x607a, 0x2d);
        }

        public static string GetCachedString666()
        {
            return Cache[0x29a] ?? cud(0x29a, 0x60a7, 8);
        }

        public static string GetCachedString667()
        {
            return Cache[0x29b] ?? cud(0x29b, 0x60af, 0x55);
        }

        public static string GetCachedString668()
        {
            return Cache[0x29c] ?? cud(0x29c, 0x6104, 0x2e);
        }

        public static string GetCachedString669()
        {
            return Cache[0x29d] ?? cud(0x29d, 0x6132, 0x2e);
        }

        public static string GetCachedString670()
        {
            // 0x6160 plus 4 gives 0x6164, but GetCachedString671 passes 0x616b. That method then
            // adds 4 to reach 0x616f, which matches GetCachedString672.
            return Cache[0x29e] ?? cud(0x29e, 0x6160, 4);
        }

        public static string GetCachedString671()
        {
            return Cache[0x29f] ?? cud(0x29f, 0x616b, 4);
        }

        public static string GetCachedString672()
        {
            return Cache[0x2a0] ?? cud(0x2a0, 0x616f, 0x26);
        }

        public static string GetCachedString673()
        {
            return Cache[0x2a1] ?? cud(0x2a1, 0x6195, 0x30);
        }

        public static string GetCachedString674()
        {
            return Cache[0x2a2] ?? cud(0x2a2, 0x61c5, 70);
        }

        public static string GetCachedString675()
        {
            return Cache[0x2a3] ?? cud(0x2a3, 0x620b, 0x12);
        }

        public static string GetCachedString676()
        {
            return Cache[0x2a4] ?? cud(0x2a4, 0x621d, 0x13);
        }

        public static string GetCachedString677()
        {
            return Cache[0x2a5] ?? cud(0x2a5, 0x6230, 0x27);
        }

        public static string GetCachedString678()
        {
            return Cache[0x2a6] ?? cud(0x2a6, 0x6257, 12);
        }

        public static string GetCachedString679()
        {
            return Cache[0x2a7] ?? cud(0x2a7, 0x6263, 0x26);
        }

        public static string GetCachedString680()
        {
            return Cache[0x2a8] ?? cud(0x2a8, 0x6289, 0x11);
        }

        public static string GetCachedString681()
        {
            return Cache[0x2a9] ?? cud(0x2a9, 0x629a, 13);
        }

        public static string GetCachedString682()
        {
            return Cache[0x2aa] ?? cud(0x2aa, 0x62a7, 12);
        }

        public static string GetCachedString683()
        {
            return Cache[0x2ab] ?? cud(0x2ab, 0x62b3, 15);
        }

        public static string GetCachedString684()
        {
            return Cache[0x2ac] ?? cud(0x2ac, 0x62c2, 0x3f);
        }

        public static string GetCachedString685()
        {
            return Cache[0x2ad] ?? cud(0x2ad, 0x6301, 0x20);
        }

        public static string GetCachedString686()
        {
            return Cache[0x2ae] ?? cud(0x2ae, 0x6321, 50);
        }

        public static string GetCachedString687()
        {
            return Cache[0x2af] ?? cud(0x2af, 0x6353, 0x3d);
        }

        public static string GetCachedString688()
        {
            return Cache[0x2b0] ?? cud(0x2b0, 0x6390, 0x79);
        }

        public static string GetCachedString689()
        {
            return Cache[0x2b1] ?? cud(0x2b1, 0x6409, 0x16);
        }

        public static string GetCachedString690()
        {
            return Cache[0x2b2] ?? cud(0x2b2, 0x641f, 14);
        }

        public static string GetCachedString691()
        {
            return Cache[0x2b3] ?? cud(0x2b3, 0x642d, 8);
        }

        public static string GetCachedString692()
        {
            return Cache[0x2b4] ?? cud(0x2b4, 0x6435, 0x26);
        }

        public static string GetCachedString693()
        {
            return Cache[0x2b5] ?? cud(0x2b5, 0x645b, 9);
        }

        public static string GetCachedString694()
        {
            return Cache[0x2b6] ?? cud(0x2b6, 0x6464, 20);
        }

        public static string GetCachedString695()
        {
            return Cache[0x2b7] ?? cud(0x2b7, 0x6478, 0x30);
        }

        public static string GetCachedString696()
        {
            return Cache[0x2b8] ?? cud(0x2b8, 0x64a8, 9);
        }

        public static string GetCachedString697()
        {
            return Cache[0x2b9] ?? cud(0x2b9, 0x64b1, 0x18);
        }

        public static string GetCachedString698()
        {
            return Cache[0x2ba] ?? cud(0x2ba, 0x64c9, 0x79);
        }

        public static string GetCachedString699()
        {
            return Cache[0x2bb] ?? cud(0x2bb, 0x6542, 6);
        }

        public static string GetCachedString700()
        {
            // 0x6548 plus 0x22 (34) gives 0x656a, the second argument of GetCachedString701.
            return Cache[0x2bc] ?? cud(0x2bc, 0x6548, 0x22);
        }

        public static string GetCachedString701()
        {
            return Cache[0x2bd] ?? cud(0x2bd, 0x656a, 6);
        }

        public static string GetCachedString702()
        {
            return Cache[0x2be] ?? cud(0x2be, 0x6570, 0x25);
        }

        public static string GetCachedString703()
        {
            return Cache[0x2bf] ?? cud(0x2bf, 0x6595, 0x16);
        }

        public static string GetCachedString704()
        {
            // 0x80 is 128; 0x65ab plus 0x80 gives 0x662b, which GetCachedString705 passes.
            return Cache[0x2c0] ?? cud(0x2c0, 0x65ab, 0x80);
        }

        public static string GetCachedString705()
        {
            return Cache[0x2c1] ?? cud(0x2c1, 0x662b, 0x10);
        }

        public static string GetCachedString706()
        {
            return Cache[0x2c2] ?? cud(0x2c2, 0x663b, 13);
        }

        public static string GetCachedString707()
        {
            return Cache[0x2c3] ?? cud(0x2c3, 0x6648, 0x15);
        }

        public static string GetCachedString708()
        {
            return Cache[0x2c4] ?? cud(0x2c4, 0x665d, 0x2e);
        }

        public static string GetCachedString709()
        {
            return Cache[0x2c5] ?? cud(0x2c5, 0x668b, 10);
        }

        public static string GetCachedString710()
        {
            return Cache[0x2c6] ?? cud(0x2c6, 0x6695, 0x85);
        }

        public static string GetCachedString711()
        {
            return Cache[0x2c7] ?? cud(0x2c7, 0x671a, 0x3d);
        }

        public static string GetCachedString712()
        {
            return Cache[0x2c8] ?? cud(0x2c8, 0x6757, 0x41);
        }

        public static string GetCachedString713()
        {
            return Cache[0x2c9] ?? cud(0x2c9, 0x6798, 20);
        }

        public static string GetCachedString714()
        {
            return Cache[0x2ca] ?? cud(0x2ca, 0x67ac, 0x31);
        }

        public static string GetCachedString715()
        {
            // 0xb9 is 185, second only to the 0xbf in GetCachedString381. 0x67dd plus 0xb9 gives
            // 0x6896, the value GetCachedString716 passes.
            return Cache[0x2cb] ?? cud(0x2cb, 0x67dd, 0xb9);
        }

        public static string GetCachedString716()
        {
            return Cache[0x2cc] ?? cud(0x2cc, 0x6896, 0x15);
        }

        public static string GetCachedString717()
        {
            return Cache[0x2cd] ?? cud(0x2cd, 0x68ab, 0x81);
        }

        public static string GetCachedString718()
        {
            return Cache[0x2ce] ?? cud(0x2ce, 0x692c, 5);
        }

        public static string GetCachedString719()
        {
            return Cache[0x2cf] ?? cud(0x2cf, 0x6931, 13);
        }

        public static string GetCachedString720()
        {
            return Cache[0x2d0] ?? cud(0x2d0, 0x693e, 5);
        }

        public static string GetCachedString721()
        {
            return Cache[0x2d1] ?? cud(0x2d1, 0x6943, 0x45);
        }

        public static string GetCachedString722()
        {
            // High-run link: 0x8dff plus 0xb (11) gives 0x8e0a, which the very next accessor,
            // GetCachedString723, passes.
            return Cache[0x2d2] ?? cud(0x2d2, 0x8dff, 0xb);
        }

        public static string GetCachedString723()
        {
            // 0x8e0a plus 0xd (13) gives 0x8e17. No accessor in this class passes that value, so
            // the high run has no further link here.
            return Cache[0x2d3] ?? cud(0x2d3, 0x8e0a, 0xd);
        }

        public static string GetCachedString724()
        {
            // 0x6999 plus 5 gives 0x699e, while GetCachedString725 starts at 0x69a0. That method
            // adds 0x19 to reach 0x69b9, which does match GetCachedString726.
            return Cache[0x2d4] ?? cud(0x2d4, 0x6999, 5);
        }

        public static string GetCachedString725()
        {
            return Cache[0x2d5] ?? cud(0x2d5, 0x69a0, 0x19);
        }

        public static string GetCachedString726()
        {
            return Cache[0x2d6] ?? cud(0x2d6, 0x69b9, 5);
        }

        public static string GetCachedString727()
        {
            return Cache[0x2d7] ?? cud(0x2d7, 0x69c0, 0x43);
        }

        public static string GetCachedString728()
        {
            // Slot 0x2d8, which is 728, is the highest one read here. 0x6a03 plus 0x74 (116) gives
            // 0x6a77, and no accessor in this class starts at that value.
            return Cache[0x2d8] ?? cud(0x2d8, 0x6a03, 0x74);
        }
    }
}
