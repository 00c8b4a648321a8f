/*
 * Gives each table entry numbered 729 to 929 its own public static accessor. The accessor returns
 * the entry from the shared Cache when that slot is not null. Otherwise it returns whatever
 * StringTable.Decrypt yields for the same number and two integer constants. Every method has the
 * same one-line body: the number goes to the Cache lookup, and on a null slot the same number and
 * both constants go to Decrypt. These accessors read Cache but never write to it, and they need no
 * calling order among themselves.
 */
namespace App.Resources
{
    internal partial class StringTable
    {
        /// <summary>
        /// The number in the method name, the Cache index and Decrypt's first argument are all 729.
        /// The accessor stays consistent only while these three agree, so a copied method must
        /// change all of them together.
        /// </summary>
        public static string GetString729()
        {
            // The ?? operator evaluates Decrypt only when Cache[729] is null. Any non-null slot,
            // including an empty string, is returned as it is and Decrypt is never reached. A null
            // that Decrypt returns is passed to the caller unchanged.
            return StringTable.Cache[729] ?? StringTable.Decrypt(729, 27255, 86);
        }

        public static string GetString730()
        {
            // For 730, the second argument 27341 equals 729's 27255 plus 729's third argument 86.
            // Many neighbouring entries in this file follow the same sum.
            return StringTable.Cache[730] ?? StringTable.Decrypt(730, 27341, 5);
        }

        public static string GetString731()
        {
            // The sum does not hold for every pair. Entry 730 gives 27341 + 5 = 27346, yet 731
            // passes 27351. A new entry's constants therefore cannot be computed from the entry
            // before it.
            return StringTable.Cache[731] ?? StringTable.Decrypt(731, 27351, 5);
        }

        public static string GetString732()
        {
            // Here the sum matches again: 27351 + 5 = 27356, which is the second argument of 732.
            return StringTable.Cache[732] ?? StringTable.Decrypt(732, 27356, 74);
        }

        public static string GetString733()
        {
            return StringTable.Cache[733] ?? StringTable.Decrypt(733, 27430, 63);
        }

        public static string GetString734()
        {
            return StringTable.Cache[734] ?? StringTable.Decrypt(734, 27493, 47);
        }

        public static string GetString735()
        {
            // No lock covers the null check and the call. Two threads that both find Cache[735]
            // null will each call Decrypt, and what happens on the second call depends entirely on
            // Decrypt.
            return StringTable.Cache[735] ?? StringTable.Decrypt(735, 27540, 71);
        }

        public static string GetString736()
        {
            return StringTable.Cache[736] ?? StringTable.Decrypt(736, 27611, 22);
        }

        public static string GetString737()
        {
            return StringTable.Cache[737] ?? StringTable.Decrypt(737, 27633, 18);
        }

        public static string GetString738()
        {
            return StringTable.Cache[738] ?? StringTable.Decrypt(738, 27651, 14);
        }

        public static string GetString739()
        {
            return StringTable.Cache[739] ?? StringTable.Decrypt(739, 27665, 19);
        }

        public static string GetString740()
        {
            // Each call repeats the Cache lookup, because the method keeps no local copy. Later
            // calls skip Decrypt only if something has stored a non-null value at Cache[740] in
            // the meantime.
            return StringTable.Cache[740] ?? StringTable.Decrypt(740, 27684, 72);
        }

        /// <summary>
        /// Although the method is public, only code in the same assembly can reach it, because the
        /// enclosing class is internal.
        /// </summary>
        public static string GetString741()
        {
            return StringTable.Cache[741] ?? StringTable.Decrypt(741, 27756, 31);
        }

        public static string GetString742()
        {
            return StringTable.Cache[742] ?? StringTable.Decrypt(742, 27787, 63);
        }

        public static string GetString743()
        {
            return StringTable.Cache[743] ?? StringTable.Decrypt(743, 27850, 63);
        }

        public static string GetString744()
        {
            return StringTable.Cache[744] ?? StringTable.Decrypt(744, 27913, 68);
        }

        public static string GetString745()
        {
            return StringTable.Cache[745] ?? StringTable.Decrypt(745, 27981, 102);
        }

        public static string GetString746()
        {
            // Entry 746 passes 2 as the third argument. 28083 + 2 = 28085, which is exactly the
            // second argument of 747.
            return StringTable.Cache[746] ?? StringTable.Decrypt(746, 28083, 2);
        }

        public static string GetString747()
        {
            // The chain continues: 28085 + 3 = 28088, which 748 uses.
            return StringTable.Cache[747] ?? StringTable.Decrypt(747, 28085, 3);
        }

        public static string GetString748()
        {
            // Again 28088 + 5 = 28093, the second argument of 749. Short entries follow the same
            // shape as long ones.
            return StringTable.Cache[748] ?? StringTable.Decrypt(748, 28088, 5);
        }

        public static string GetString749()
        {
            return StringTable.Cache[749] ?? StringTable.Decrypt(749, 28093, 115);
        }

        public static string GetString750()
        {
            return StringTable.Cache[750] ?? StringTable.Decrypt(750, 28208, 50);
        }

        public static string GetString751()
        {
            return StringTable.Cache[751] ?? StringTable.Decrypt(751, 28258, 10);
        }

        public static string GetString752()
        {
            return StringTable.Cache[752] ?? StringTable.Decrypt(752, 28268, 8);
        }

        public static string GetString753()
        {
            return StringTable.Cache[753] ?? StringTable.Decrypt(753, 28276, 23);
        }

        public static string GetString754()
        {
            // The third argument 1 is the smallest in the file; it also appears at 844 and 929.
            // 28299 + 1 = 28300 gives 755's second argument.
            return StringTable.Cache[754] ?? StringTable.Decrypt(754, 28299, 1);
        }

        public static string GetString755()
        {
            return StringTable.Cache[755] ?? StringTable.Decrypt(755, 28300, 66);
        }

        public static string GetString756()
        {
            return StringTable.Cache[756] ?? StringTable.Decrypt(756, 28366, 38);
        }

        public static string GetString757()
        {
            return StringTable.Cache[757] ?? StringTable.Decrypt(757, 28404, 39);
        }

        public static string GetString758()
        {
            return StringTable.Cache[758] ?? StringTable.Decrypt(758, 28443, 44);
        }

        public static string GetString759()
        {
            // 28487 + 185 = 28672, which matches 760. Large third arguments still change nothing
            // in the body's structure.
            return StringTable.Cache[759] ?? StringTable.Decrypt(759, 28487, 185);
        }

        public static string GetString760()
        {
            return StringTable.Cache[760] ?? StringTable.Decrypt(760, 28672, 63);
        }

        public static string GetString761()
        {
            return StringTable.Cache[761] ?? StringTable.Decrypt(761, 28735, 38);
        }

        public static string GetString762()
        {
            return StringTable.Cache[762] ?? StringTable.Decrypt(762, 28773, 80);
        }

        public static string GetString763()
        {
            return StringTable.Cache[763] ?? StringTable.Decrypt(763, 28853, 66);
        }

        public static string GetString764()
        {
            return StringTable.Cache[764] ?? StringTable.Decrypt(764, 28919, 8);
        }

        public static string GetString765()
        {
            return StringTable.Cache[765] ?? StringTable.Decrypt(765, 28927, 52);
        }

        public static string GetString766()
        {
            return StringTable.Cache[766] ?? StringTable.Decrypt(766, 28979, 61);
        }

        public static string GetString767()
        {
            return StringTable.Cache[767] ?? StringTable.Decrypt(767, 29040, 38);
        }

        public static string GetString768()
        {
            return StringTable.Cache[768] ?? StringTable.Decrypt(768, 29078, 11);
        }

        public static string GetString769()
        {
            return StringTable.Cache[769] ?? StringTable.Decrypt(769, 29089, 68);
        }

        public static string GetString770()
        {
            return StringTable.Cache[770] ?? StringTable.Decrypt(770, 29157, 62);
        }

        public static string GetString771()
        {
            return StringTable.Cache[771] ?? StringTable.Decrypt(771, 29219, 20);
        }

        public static string GetString772()
        {
            return StringTable.Cache[772] ?? StringTable.Decrypt(772, 29239, 38);
        }

        public static string GetString773()
        {
            return StringTable.Cache[773] ?? StringTable.Decrypt(773, 29277, 53);
        }

        public static string GetString774()
        {
            return StringTable.Cache[774] ?? StringTable.Decrypt(774, 29330, 49);
        }

        public static string GetString775()
        {
            return StringTable.Cache[775] ?? StringTable.Decrypt(775, 29379, 57);
        }

        public static string GetString776()
        {
            return StringTable.Cache[776] ?? StringTable.Decrypt(776, 29436, 76);
        }

        public static string GetString777()
        {
            return StringTable.Cache[777] ?? StringTable.Decrypt(777, 29512, 24);
        }

        public static string GetString778()
        {
            return StringTable.Cache[778] ?? StringTable.Decrypt(778, 29536, 25);
        }

        public static string GetString779()
        {
            return StringTable.Cache[779] ?? StringTable.Decrypt(779, 29561, 49);
        }

        public static string GetString780()
        {
            // Being static, the accessor needs no StringTable instance. Every caller shares the
            // same Cache slot 780.
            return StringTable.Cache[780] ?? StringTable.Decrypt(780, 29610, 84);
        }

        public static string GetString781()
        {
            return StringTable.Cache[781] ?? StringTable.Decrypt(781, 29694, 73);
        }

        public static string GetString782()
        {
            return StringTable.Cache[782] ?? StringTable.Decrypt(782, 29767, 73);
        }

        public static string GetString783()
        {
            return StringTable.Cache[783] ?? StringTable.Decrypt(783, 29840, 67);
        }

        public static string GetString784()
        {
            // 29907 + 209 = 30116, the second argument of 785.
            return StringTable.Cache[784] ?? StringTable.Decrypt(784, 29907, 209);
        }

        public static string GetString785()
        {
            return StringTable.Cache[785] ?? StringTable.Decrypt(785, 30116, 67);
        }

        public static string GetString786()
        {
            return StringTable.Cache[786] ?? StringTable.Decrypt(786, 30183, 39);
        }

        public static string GetString787()
        {
            return StringTable.Cache[787] ?? StringTable.Decrypt(787, 30222, 58);
        }

        public static string GetString788()
        {
            return StringTable.Cache[788] ?? StringTable.Decrypt(788, 30280, 76);
        }

        public static string GetString789()
        {
            return StringTable.Cache[789] ?? StringTable.Decrypt(789, 30356, 72);
        }

        public static string GetString790()
        {
            return StringTable.Cache[790] ?? StringTable.Decrypt(790, 30428, 13);
        }

        public static string GetString791()
        {
            return StringTable.Cache[791] ?? StringTable.Decrypt(791, 30441, 24);
        }

        public static string GetString792()
        {
            return StringTable.Cache[792] ?? StringTable.Decrypt(792, 30465, 52);
        }

        public static string GetString793()
        {
            return StringTable.Cache[793] ?? StringTable.Decrypt(793, 30517, 77);
        }

        public static string GetString794()
        {
            return StringTable.Cache[794] ?? StringTable.Decrypt(794, 30594, 52);
        }

        public static string GetString795()
        {
            return StringTable.Cache[795] ?? StringTable.Decrypt(795, 30646, 81);
        }

        public static string GetString796()
        {
            return StringTable.Cache[796] ?? StringTable.Decrypt(796, 30727, 52);
        }

        public static string GetString797()
        {
            return StringTable.Cache[797] ?? StringTable.Decrypt(797, 30779, 70);
        }

        public static string GetString798()
        {
            return StringTable.Cache[798] ?? StringTable.Decrypt(798, 30849, 49);
        }

        public static string GetString799()
        {
            return StringTable.Cache[799] ?? StringTable.Decrypt(799, 30898, 72);
        }

        public static string GetString800()
        {
            return StringTable.Cache[800] ?? StringTable.Decrypt(800, 30970, 49);
        }

        public static string GetString801()
        {
            return StringTable.Cache[801] ?? StringTable.Decrypt(801, 31019, 33);
        }

        public static string GetString802()
        {
            return StringTable.Cache[802] ?? StringTable.Decrypt(802, 31052, 60);
        }

        public static string GetString803()
        {
            return StringTable.Cache[803] ?? StringTable.Decrypt(803, 31112, 67);
        }

        public static string GetString804()
        {
            return StringTable.Cache[804] ?? StringTable.Decrypt(804, 31179, 12);
        }

        public static string GetString805()
        {
            return StringTable.Cache[805] ?? StringTable.Decrypt(805, 31191, 58);
        }

        public static string GetString806()
        {
            return StringTable.Cache[806] ?? StringTable.Decrypt(806, 31249, 65);
        }

        public static string GetString807()
        {
            // Entry 807 has the largest third argument in the file, 270. 31314 + 270 = 31584
            // matches 808.
            return StringTable.Cache[807] ?? StringTable.Decrypt(807, 31314, 270);
        }

        public static string GetString808()
        {
            return StringTable.Cache[808] ?? StringTable.Decrypt(808, 31584, 13);
        }

        public static string GetString809()
        {
            return StringTable.Cache[809] ?? StringTable.Decrypt(809, 31597, 59);
        }

        public static string GetString810()
        {
            return StringTable.Cache[810] ?? StringTable.Decrypt(810, 31656, 65);
        }

        public static string GetString811()
        {
            return StringTable.Cache[811] ?? StringTable.Decrypt(811, 31721, 58);
        }

        public static string GetString812()
        {
            return StringTable.Cache[812] ?? StringTable.Decrypt(812, 31779, 123);
        }

        public static string GetString813()
        {
            return StringTable.Cache[813] ?? StringTable.Decrypt(813, 31902, 38);
        }

        public static string GetString814()
        {
            return StringTable.Cache[814] ?? StringTable.Decrypt(814, 31940, 12);
        }

        public static string GetString815()
        {
            return StringTable.Cache[815] ?? StringTable.Decrypt(815, 31952, 91);
        }

        public static string GetString816()
        {
            // Entries 816 and 817 again pass very small third arguments, 2 and 4. 32043 + 2 =
            // 32045 links them.
            return StringTable.Cache[816] ?? StringTable.Decrypt(816, 32043, 2);
        }

        public static string GetString817()
        {
            return StringTable.Cache[817] ?? StringTable.Decrypt(817, 32045, 4);
        }

        public static string GetString818()
        {
            return StringTable.Cache[818] ?? StringTable.Decrypt(818, 32049, 74);
        }

        public static string GetString819()
        {
            return StringTable.Cache[819] ?? StringTable.Decrypt(819, 32123, 52);
        }

        public static string GetString820()
        {
            // Nothing here catches exceptions. A failure inside the Cache indexer or inside
            // Decrypt for entry 820 reaches the caller directly.
            return StringTable.Cache[820] ?? StringTable.Decrypt(820, 32175, 59);
        }

        public static string GetString821()
        {
            return StringTable.Cache[821] ?? StringTable.Decrypt(821, 32234, 41);
        }

        public static string GetString822()
        {
            return StringTable.Cache[822] ?? StringTable.Decrypt(822, 32275, 15);
        }

        public static string GetString823()
        {
            return StringTable.Cache[823] ?? StringTable.Decrypt(823, 32290, 49);
        }

        public static string GetString824()
        {
            return StringTable.Cache[824] ?? StringTable.Decrypt(824, 32339, 6);
        }

        public static string GetString825()
        {
            return StringTable.Cache[825] ?? StringTable.Decrypt(825, 32345, 25);
        }

        public static string GetString826()
        {
            return StringTable.Cache[826] ?? StringTable.Decrypt(826, 32370, 24);
        }

        public static string GetString827()
        {
            return StringTable.Cache[827] ?? StringTable.Decrypt(827, 32394, 7);
        }

        public static string GetString828()
        {
            return StringTable.Cache[828] ?? StringTable.Decrypt(828, 32401, 67);
        }

        public static string GetString829()
        {
            return StringTable.Cache[829] ?? StringTable.Decrypt(829, 32468, 44);
        }

        public static string GetString830()
        {
            return StringTable.Cache[830] ?? StringTable.Decrypt(830, 32512, 63);
        }

        public static string GetString831()
        {
            return StringTable.Cache[831] ?? StringTable.Decrypt(831, 32575, 28);
        }

        public static string GetString832()
        {
            return StringTable.Cache[832] ?? StringTable.Decrypt(832, 32603, 58);
        }

        public static string GetString833()
        {
            return StringTable.Cache[833] ?? StringTable.Decrypt(833, 32661, 71);
        }

        public static string GetString834()
        {
            return StringTable.Cache[834] ?? StringTable.Decrypt(834, 32732, 50);
        }

        public static string GetString835()
        {
            return StringTable.Cache[835] ?? StringTable.Decrypt(835, 32782, 64);
        }

        public static string GetString836()
        {
            return StringTable.Cache[836] ?? StringTable.Decrypt(836, 32846, 67);
        }

        public static string GetString837()
        {
            return StringTable.Cache[837] ?? StringTable.Decrypt(837, 32913, 75);
        }

        public static string GetString838()
        {
            return StringTable.Cache[838] ?? StringTable.Decrypt(838, 32988, 32);
        }

        public static string GetString839()
        {
            return StringTable.Cache[839] ?? StringTable.Decrypt(839, 33020, 11);
        }

        public static string GetString840()
        {
            return StringTable.Cache[840] ?? StringTable.Decrypt(840, 33031, 12);
        }

        public static string GetString841()
        {
            return StringTable.Cache[841] ?? StringTable.Decrypt(841, 33043, 10);
        }

        public static string GetString842()
        {
            return StringTable.Cache[842] ?? StringTable.Decrypt(842, 33053, 6);
        }

        public static string GetString843()
        {
            return StringTable.Cache[843] ?? StringTable.Decrypt(843, 33059, 39);
        }

        public static string GetString844()
        {
            // Entry 844 is another case with third argument 1: 33098 + 1 = 33099, which 845 uses.
            return StringTable.Cache[844] ?? StringTable.Decrypt(844, 33098, 1);
        }

        public static string GetString845()
        {
            return StringTable.Cache[845] ?? StringTable.Decrypt(845, 33099, 57);
        }

        public static string GetString846()
        {
            return StringTable.Cache[846] ?? StringTable.Decrypt(846, 33156, 19);
        }

        public static string GetString847()
        {
            return StringTable.Cache[847] ?? StringTable.Decrypt(847, 33175, 61);
        }

        public static string GetString848()
        {
            return StringTable.Cache[848] ?? StringTable.Decrypt(848, 33236, 6);
        }

        public static string GetString849()
        {
            return StringTable.Cache[849] ?? StringTable.Decrypt(849, 33242, 78);
        }

        public static string GetString850()
        {
            return StringTable.Cache[850] ?? StringTable.Decrypt(850, 33320, 49);
        }

        public static string GetString851()
        {
            return StringTable.Cache[851] ?? StringTable.Decrypt(851, 33369, 19);
        }

        public static string GetString852()
        {
            return StringTable.Cache[852] ?? StringTable.Decrypt(852, 33388, 6);
        }

        public static string GetString853()
        {
            return StringTable.Cache[853] ?? StringTable.Decrypt(853, 33394, 74);
        }

        public static string GetString854()
        {
            return StringTable.Cache[854] ?? StringTable.Decrypt(854, 33468, 50);
        }

        public static string GetString855()
        {
            return StringTable.Cache[855] ?? StringTable.Decrypt(855, 33518, 29);
        }

        public static string GetString856()
        {
            return StringTable.Cache[856] ?? StringTable.Decrypt(856, 33547, 9);
        }

        public static string GetString857()
        {
            return StringTable.Cache[857] ?? StringTable.Decrypt(857, 33556, 35);
        }

        public static string GetString858()
        {
            return StringTable.Cache[858] ?? StringTable.Decrypt(858, 33591, 38);
        }

        public static string GetString859()
        {
            return StringTable.Cache[859] ?? StringTable.Decrypt(859, 33629, 10);
        }

        public static string GetString860()
        {
            // The body is a single expression with no effect of its own. Calling GetString860
            // repeatedly is harmless here, and any lasting effect comes from Cache or Decrypt.
            return StringTable.Cache[860] ?? StringTable.Decrypt(860, 33639, 34);
        }

        public static string GetString861()
        {
            return StringTable.Cache[861] ?? StringTable.Decrypt(861, 33673, 19);
        }

        public static string GetString862()
        {
            return StringTable.Cache[862] ?? StringTable.Decrypt(862, 33692, 68);
        }

        public static string GetString863()
        {
            return StringTable.Cache[863] ?? StringTable.Decrypt(863, 33760, 90);
        }

        public static string GetString864()
        {
            return StringTable.Cache[864] ?? StringTable.Decrypt(864, 33850, 53);
        }

        public static string GetString865()
        {
            return StringTable.Cache[865] ?? StringTable.Decrypt(865, 33903, 10);
        }

        public static string GetString866()
        {
            return StringTable.Cache[866] ?? StringTable.Decrypt(866, 33913, 6);
        }

        public static string GetString867()
        {
            return StringTable.Cache[867] ?? StringTable.Decrypt(867, 33919, 10);
        }

        public static string GetString868()
        {
            return StringTable.Cache[868] ?? StringTable.Decrypt(868, 33929, 15);
        }

        public static string GetString869()
        {
            return StringTable.Cache[869] ?? StringTable.Decrypt(869, 33944, 16);
        }

        public static string GetString870()
        {
            // 33960 + 2 = 33962, the second argument of 871. Entries 870 to 873 all carry third
            // arguments under 10.
            return StringTable.Cache[870] ?? StringTable.Decrypt(870, 33960, 2);
        }

        public static string GetString871()
        {
            return StringTable.Cache[871] ?? StringTable.Decrypt(871, 33962, 4);
        }

        public static string GetString872()
        {
            return StringTable.Cache[872] ?? StringTable.Decrypt(872, 33966, 9);
        }

        public static string GetString873()
        {
            return StringTable.Cache[873] ?? StringTable.Decrypt(873, 33975, 8);
        }

        public static string GetString874()
        {
            return StringTable.Cache[874] ?? StringTable.Decrypt(874, 33983, 13);
        }

        public static string GetString875()
        {
            return StringTable.Cache[875] ?? StringTable.Decrypt(875, 33996, 58);
        }

        public static string GetString876()
        {
            return StringTable.Cache[876] ?? StringTable.Decrypt(876, 34054, 9);
        }

        public static string GetString877()
        {
            return StringTable.Cache[877] ?? StringTable.Decrypt(877, 34063, 18);
        }

        public static string GetString878()
        {
            return StringTable.Cache[878] ?? StringTable.Decrypt(878, 34081, 13);
        }

        public static string GetString879()
        {
            return StringTable.Cache[879] ?? StringTable.Decrypt(879, 34094, 15);
        }

        public static string GetString880()
        {
            return StringTable.Cache[880] ?? StringTable.Decrypt(880, 34109, 31);
        }

        public static string GetString881()
        {
            return StringTable.Cache[881] ?? StringTable.Decrypt(881, 34140, 78);
        }

        public static string GetString882()
        {
            return StringTable.Cache[882] ?? StringTable.Decrypt(882, 34218, 65);
        }

        public static string GetString883()
        {
            return StringTable.Cache[883] ?? StringTable.Decrypt(883, 34283, 16);
        }

        public static string GetString884()
        {
            return StringTable.Cache[884] ?? StringTable.Decrypt(884, 34299, 11);
        }

        public static string GetString885()
        {
            return StringTable.Cache[885] ?? StringTable.Decrypt(885, 34310, 43);
        }

        public static string GetString886()
        {
            return StringTable.Cache[886] ?? StringTable.Decrypt(886, 34353, 22);
        }

        public static string GetString887()
        {
            return StringTable.Cache[887] ?? StringTable.Decrypt(887, 34375, 12);
        }

        public static string GetString888()
        {
            return StringTable.Cache[888] ?? StringTable.Decrypt(888, 34387, 14);
        }

        public static string GetString889()
        {
            return StringTable.Cache[889] ?? StringTable.Decrypt(889, 34401, 49);
        }

        public static string GetString890()
        {
            return StringTable.Cache[890] ?? StringTable.Decrypt(890, 34450, 41);
        }

        public static string GetString891()
        {
            return StringTable.Cache[891] ?? StringTable.Decrypt(891, 34491, 17);
        }

        public static string GetString892()
        {
            return StringTable.Cache[892] ?? StringTable.Decrypt(892, 34508, 53);
        }

        public static string GetString893()
        {
            return StringTable.Cache[893] ?? StringTable.Decrypt(893, 34561, 42);
        }

        public static string GetString894()
        {
            // 34603 + 256 = 34859, which 895 uses.
            return StringTable.Cache[894] ?? StringTable.Decrypt(894, 34603, 256);
        }

        public static string GetString895()
        {
            return StringTable.Cache[895] ?? StringTable.Decrypt(895, 34859, 58);
        }

        public static string GetString896()
        {
            return StringTable.Cache[896] ?? StringTable.Decrypt(896, 34917, 101);
        }

        public static string GetString897()
        {
            return StringTable.Cache[897] ?? StringTable.Decrypt(897, 35018, 27);
        }

        public static string GetString898()
        {
            return StringTable.Cache[898] ?? StringTable.Decrypt(898, 35045, 11);
        }

        public static string GetString899()
        {
            return StringTable.Cache[899] ?? StringTable.Decrypt(899, 35056, 11);
        }

        public static string GetString900()
        {
            // The constants 35067 and 32 are plain int literals that nothing in this body derives
            // from 900. Moving this entry means editing them here by hand.
            return StringTable.Cache[900] ?? StringTable.Decrypt(900, 35067, 32);
        }

        public static string GetString901()
        {
            return StringTable.Cache[901] ?? StringTable.Decrypt(901, 35099, 21);
        }

        public static string GetString902()
        {
            return StringTable.Cache[902] ?? StringTable.Decrypt(902, 35120, 49);
        }

        public static string GetString903()
        {
            return StringTable.Cache[903] ?? StringTable.Decrypt(903, 35169, 11);
        }

        public static string GetString904()
        {
            return StringTable.Cache[904] ?? StringTable.Decrypt(904, 35180, 36);
        }

        public static string GetString905()
        {
            return StringTable.Cache[905] ?? StringTable.Decrypt(905, 35216, 72);
        }

        public static string GetString906()
        {
            return StringTable.Cache[906] ?? StringTable.Decrypt(906, 35288, 8);
        }

        public static string GetString907()
        {
            // Entry 906 ends its sum at 35288 + 8 = 35296, yet this call passes 35301. This is a
            // second spot where a neighbour's sum does not predict the next second argument.
            return StringTable.Cache[907] ?? StringTable.Decrypt(907, 35301, 13);
        }

        public static string GetString908()
        {
            return StringTable.Cache[908] ?? StringTable.Decrypt(908, 35314, 43);
        }

        public static string GetString909()
        {
            return StringTable.Cache[909] ?? StringTable.Decrypt(909, 35357, 7);
        }

        public static string GetString910()
        {
            return StringTable.Cache[910] ?? StringTable.Decrypt(910, 35364, 50);
        }

        public static string GetString911()
        {
            return StringTable.Cache[911] ?? StringTable.Decrypt(911, 35414, 33);
        }

        public static string GetString912()
        {
            return StringTable.Cache[912] ?? StringTable.Decrypt(912, 35447, 58);
        }

        public static string GetString913()
        {
            return StringTable.Cache[913] ?? StringTable.Decrypt(913, 35505, 47);
        }

        public static string GetString914()
        {
            return StringTable.Cache[914] ?? StringTable.Decrypt(914, 35552, 30);
        }

        public static string GetString915()
        {
            return StringTable.Cache[915] ?? StringTable.Decrypt(915, 35582, 55);
        }

        public static string GetString916()
        {
            return StringTable.Cache[916] ?? StringTable.Decrypt(916, 35637, 14);
        }

        public static string GetString917()
        {
            return StringTable.Cache[917] ?? StringTable.Decrypt(917, 35651, 74);
        }

        public static string GetString918()
        {
            return StringTable.Cache[918] ?? StringTable.Decrypt(918, 35725, 32);
        }

        public static string GetString919()
        {
            return StringTable.Cache[919] ?? StringTable.Decrypt(919, 35757, 23);
        }

        public static string GetString920()
        {
            return StringTable.Cache[920] ?? StringTable.Decrypt(920, 35780, 66);
        }

        public static string GetString921()
        {
            return StringTable.Cache[921] ?? StringTable.Decrypt(921, 35846, 51);
        }

        public static string GetString922()
        {
            return StringTable.Cache[922] ?? StringTable.Decrypt(922, 35897, 13);
        }

        public static string GetString923()
        {
            return StringTable.Cache[923] ?? StringTable.Decrypt(923, 35910, 61);
        }

        public static string GetString924()
        {
            return StringTable.Cache[924] ?? StringTable.Decrypt(924, 35971, 70);
        }

        public static string GetString925()
        {
            return StringTable.Cache[925] ?? StringTable.Decrypt(925, 36041, 61);
        }

        public static string GetString926()
        {
            return StringTable.Cache[926] ?? StringTable.Decrypt(926, 36102, 53);
        }

        public static string GetString927()
        {
            return StringTable.Cache[927] ?? StringTable.Decrypt(927, 36155, 91);
        }

        public static string GetString928()
        {
            // Across the file the second argument rises strictly from one accessor to the next,
            // from 27255 at 729 to 36246 here.
            return StringTable.Cache[928] ?? StringTable.Decrypt(928, 36246, 14);
        }

        public static string GetString929()
        {
            // The last accessor follows the same rule as the first: Cache[929] if it is not null,
            // else Decrypt(929, 36260, 1). Note that 36246 + 14 = 36260 links it to 928.
            return StringTable.Cache[929] ?? StringTable.Decrypt(929, 36260, 1);
        }
    }
}
