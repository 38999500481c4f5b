/*
 * Returns text entries by fixed number, with one static accessor for each entry from String2809 to
 * String3128. Each accessor reads fho at its own number and returns that value unless it is null.
 * Only then does it call fhp with the same number and two integers, and it passes back whatever
 * fhp returns, null included. The two integers chain end to end: each call's second argument
 * equals the previous call's second plus its third. Across all 320 accessors they run from 105779
 * to 111621, a span of 5842.
 */
namespace StringResources
{
    internal partial class StringTable
    {
        /// <summary>
        /// String2809 begins the chain at 105779; adding its 142 gives 105921, the second argument
        /// String2810 passes to fhp.
        /// </summary>
        public static string String2809()
        {
            return fho[2809] ?? fhp(2809, 105779, 142);
        }

        public static string String2810()
        {
            return fho[2810] ?? fhp(2810, 105921, 131);
        }

        /// <summary>
        /// String2811 starts at 106052 because String2810 ends there (105921 + 131), and its own 89
        /// carries the chain to 106141.
        /// </summary>
        public static string String2811()
        {
            return fho[2811] ?? fhp(2811, 106052, 89);
        }

        public static string String2812()
        {
            return fho[2812] ?? fhp(2812, 106141, 86);
        }

        /// <summary>
        /// When fho[2813] is null, fhp receives 2813, 106227 and 23; the sum 106250 is exactly
        /// where String2814 starts, so the two do not overlap.
        /// </summary>
        public static string String2813()
        {
            return fho[2813] ?? fhp(2813, 106227, 23);
        }

        /// <summary>
        /// String2814 adds 83 to 106250, reaching 106333.
        /// </summary>
        public static string String2814()
        {
            return fho[2814] ?? fhp(2814, 106250, 83);
        }

        public static string String2815()
        {
            return fho[2815] ?? fhp(2815, 106333, 18);
        }

        /// <summary>
        /// The third argument 66 added to 106351 gives 106417, the start value of String2817; the
        /// first argument and the fho index are both 2816.
        /// </summary>
        public static string String2816()
        {
            return fho[2816] ?? fhp(2816, 106351, 66);
        }

        public static string String2817()
        {
            return fho[2817] ?? fhp(2817, 106417, 23);
        }

        public static string String2818()
        {
            return fho[2818] ?? fhp(2818, 106440, 18);
        }

        /// <summary>
        /// String2819 runs from 106458 for 14, ending at 106472, which String2820 picks up as its
        /// second argument.
        /// </summary>
        public static string String2819()
        {
            return fho[2819] ?? fhp(2819, 106458, 14);
        }

        /// <summary>
        /// String2820 passes 13 from 106472, ending at 106485.
        /// </summary>
        public static string String2820()
        {
            return fho[2820] ?? fhp(2820, 106472, 13);
        }

        public static string String2821()
        {
            return fho[2821] ?? fhp(2821, 106485, 18);
        }

        public static string String2822()
        {
            return fho[2822] ?? fhp(2822, 106503, 17);
        }

        /// <summary>
        /// String2823 and String2824 pass small third arguments, 4 and 3; 106520 + 4 = 106524 and
        /// 106524 + 3 = 106527 keep the chain unbroken.
        /// </summary>
        public static string String2823()
        {
            return fho[2823] ?? fhp(2823, 106520, 4);
        }

        public static string String2824()
        {
            return fho[2824] ?? fhp(2824, 106524, 3);
        }

        public static string String2825()
        {
            return fho[2825] ?? fhp(2825, 106527, 9);
        }

        /// <summary>
        /// 106536 + 7 = 106543, so String2827 begins where String2826 stops; both pass 7 as the
        /// third argument.
        /// </summary>
        public static string String2826()
        {
            return fho[2826] ?? fhp(2826, 106536, 7);
        }

        public static string String2827()
        {
            return fho[2827] ?? fhp(2827, 106543, 7);
        }

        /// <summary>
        /// String2828 passes 142, the same third argument as String2809, taking the chain from
        /// 106550 to 106692.
        /// </summary>
        public static string String2828()
        {
            return fho[2828] ?? fhp(2828, 106550, 142);
        }

        public static string String2829()
        {
            return fho[2829] ?? fhp(2829, 106692, 124);
        }

        /// <summary>
        /// String2830 passes the smallest third argument, 1, so String2831 starts one step later,
        /// at 106817.
        /// </summary>
        public static string String2830()
        {
            return fho[2830] ?? fhp(2830, 106816, 1);
        }

        public static string String2831()
        {
            return fho[2831] ?? fhp(2831, 106817, 82);
        }

        /// <summary>
        /// From 106899, adding 65 lands on 106964, the second argument of String2833.
        /// </summary>
        public static string String2832()
        {
            return fho[2832] ?? fhp(2832, 106899, 65);
        }

        public static string String2833()
        {
            return fho[2833] ?? fhp(2833, 106964, 18);
        }

        /// <summary>
        /// String2834 covers 106982 to 106987 with third argument 5, and String2835 continues from
        /// 106987.
        /// </summary>
        public static string String2834()
        {
            return fho[2834] ?? fhp(2834, 106982, 5);
        }

        public static string String2835()
        {
            return fho[2835] ?? fhp(2835, 106987, 4);
        }

        public static string String2836()
        {
            return fho[2836] ?? fhp(2836, 106991, 6);
        }

        /// <summary>
        /// 106997 + 9 = 107006, which String2838 takes up; fhp runs here only when fho[2837] is
        /// null.
        /// </summary>
        public static string String2837()
        {
            return fho[2837] ?? fhp(2837, 106997, 9);
        }

        /// <summary>
        /// String2838 and String2839 both pass 5: 107006 to 107011, then to 107016.
        /// </summary>
        public static string String2838()
        {
            return fho[2838] ?? fhp(2838, 107006, 5);
        }

        public static string String2839()
        {
            return fho[2839] ?? fhp(2839, 107011, 5);
        }

        /// <summary>
        /// A third argument of 3 moves the chain from 107016 to 107019, the start of String2841.
        /// </summary>
        public static string String2840()
        {
            return fho[2840] ?? fhp(2840, 107016, 3);
        }

        public static string String2841()
        {
            return fho[2841] ?? fhp(2841, 107019, 7);
        }

        /// <summary>
        /// String2842 spans 24 from 107026, reaching 107050, where String2843 begins with 19.
        /// </summary>
        public static string String2842()
        {
            return fho[2842] ?? fhp(2842, 107026, 24);
        }

        public static string String2843()
        {
            return fho[2843] ?? fhp(2843, 107050, 19);
        }

        public static string String2844()
        {
            return fho[2844] ?? fhp(2844, 107069, 6);
        }

        public static string String2845()
        {
            return fho[2845] ?? fhp(2845, 107075, 5);
        }

        /// <summary>
        /// 107080 + 12 = 107092, passed by String2847, which in turn adds 13 to reach 107105.
        /// </summary>
        public static string String2846()
        {
            return fho[2846] ?? fhp(2846, 107080, 12);
        }

        public static string String2847()
        {
            return fho[2847] ?? fhp(2847, 107092, 13);
        }

        public static string String2848()
        {
            return fho[2848] ?? fhp(2848, 107105, 4);
        }

        /// <summary>
        /// String2849 and String2850 both pass 8, so 107109 steps to 107117 and then to 107125.
        /// </summary>
        public static string String2849()
        {
            return fho[2849] ?? fhp(2849, 107109, 8);
        }

        public static string String2850()
        {
            return fho[2850] ?? fhp(2850, 107117, 8);
        }

        /// <summary>
        /// 107125 + 7 = 107132, where String2852 begins.
        /// </summary>
        public static string String2851()
        {
            return fho[2851] ?? fhp(2851, 107125, 7);
        }

        public static string String2852()
        {
            return fho[2852] ?? fhp(2852, 107132, 5);
        }

        /// <summary>
        /// String2853 adds 37 to 107137 to reach 107174, and String2854 adds 30 from there to reach
        /// 107204.
        /// </summary>
        public static string String2853()
        {
            return fho[2853] ?? fhp(2853, 107137, 37);
        }

        public static string String2854()
        {
            return fho[2854] ?? fhp(2854, 107174, 30);
        }

        /// <summary>
        /// String2855 passes 145, one of the larger third arguments, moving the chain from 107204
        /// to 107349.
        /// </summary>
        public static string String2855()
        {
            return fho[2855] ?? fhp(2855, 107204, 145);
        }

        public static string String2856()
        {
            return fho[2856] ?? fhp(2856, 107349, 123);
        }

        /// <summary>
        /// 107472 + 67 = 107539, the start value of String2858; String2860 later passes 67 too,
        /// from 107667.
        /// </summary>
        public static string String2857()
        {
            return fho[2857] ?? fhp(2857, 107472, 67);
        }

        public static string String2858()
        {
            return fho[2858] ?? fhp(2858, 107539, 72);
        }

        /// <summary>
        /// String2859 passes 56 from 107611, ending at 107667; String2862 also passes 56, from
        /// 107797 to 107853.
        /// </summary>
        public static string String2859()
        {
            return fho[2859] ?? fhp(2859, 107611, 56);
        }

        public static string String2860()
        {
            return fho[2860] ?? fhp(2860, 107667, 67);
        }

        /// <summary>
        /// String2861 adds 63 to 107734, giving 107797.
        /// </summary>
        public static string String2861()
        {
            return fho[2861] ?? fhp(2861, 107734, 63);
        }

        public static string String2862()
        {
            return fho[2862] ?? fhp(2862, 107797, 56);
        }

        public static string String2863()
        {
            return fho[2863] ?? fhp(2863, 107853, 37);
        }

        /// <summary>
        /// String2864 adds 46 to 107890 and reaches 107936, where String2865 begins.
        /// </summary>
        public static string String2864()
        {
            return fho[2864] ?? fhp(2864, 107890, 46);
        }

        public static string String2865()
        {
            return fho[2865] ?? fhp(2865, 107936, 18);
        }

        public static string String2866()
        {
            return fho[2866] ?? fhp(2866, 107954, 27);
        }

        /// <summary>
        /// 107981 + 11 = 107992 for String2868, which adds 9 to reach 108001.
        /// </summary>
        public static string String2867()
        {
            return fho[2867] ?? fhp(2867, 107981, 11);
        }

        public static string String2868()
        {
            return fho[2868] ?? fhp(2868, 107992, 9);
        }

        public static string String2869()
        {
            return fho[2869] ?? fhp(2869, 108001, 3);
        }

        /// <summary>
        /// String2870 and String2871 each pass 8, stepping 108004 to 108012 and then to 108020.
        /// </summary>
        public static string String2870()
        {
            return fho[2870] ?? fhp(2870, 108004, 8);
        }

        public static string String2871()
        {
            return fho[2871] ?? fhp(2871, 108012, 8);
        }

        /// <summary>
        /// From 108020, 54 brings the chain to 108074, the second argument of String2873.
        /// </summary>
        public static string String2872()
        {
            return fho[2872] ?? fhp(2872, 108020, 54);
        }

        public static string String2873()
        {
            return fho[2873] ?? fhp(2873, 108074, 31);
        }

        /// <summary>
        /// String2874 adds 42 to 108105, reaching 108147; its neighbours String2873 and String2875
        /// each pass 31.
        /// </summary>
        public static string String2874()
        {
            return fho[2874] ?? fhp(2874, 108105, 42);
        }

        public static string String2875()
        {
            return fho[2875] ?? fhp(2875, 108147, 31);
        }

        /// <summary>
        /// String2876 passes 190, the largest third argument in this class, so the chain jumps from
        /// 108178 to 108368.
        /// </summary>
        public static string String2876()
        {
            return fho[2876] ?? fhp(2876, 108178, 190);
        }

        /// <summary>
        /// String2877 follows with 152 from 108368, ending at 108520, where String2878 starts.
        /// </summary>
        public static string String2877()
        {
            return fho[2877] ?? fhp(2877, 108368, 152);
        }

        public static string String2878()
        {
            return fho[2878] ?? fhp(2878, 108520, 38);
        }

        public static string String2879()
        {
            return fho[2879] ?? fhp(2879, 108558, 4);
        }

        /// <summary>
        /// String2879 and String2880 both pass 4: 108558 to 108562, then to 108566.
        /// </summary>
        public static string String2880()
        {
            return fho[2880] ?? fhp(2880, 108562, 4);
        }

        public static string String2881()
        {
            return fho[2881] ?? fhp(2881, 108566, 6);
        }

        public static string String2882()
        {
            return fho[2882] ?? fhp(2882, 108572, 23);
        }

        /// <summary>
        /// String2883 passes 11 from 108595, reaching 108606.
        /// </summary>
        public static string String2883()
        {
            return fho[2883] ?? fhp(2883, 108595, 11);
        }

        /// <summary>
        /// 108606 + 29 = 108635; String2887 also passes 29, from 108640 to 108669.
        /// </summary>
        public static string String2884()
        {
            return fho[2884] ?? fhp(2884, 108606, 29);
        }

        public static string String2885()
        {
            return fho[2885] ?? fhp(2885, 108635, 3);
        }

        /// <summary>
        /// String2886 passes 2 from 108638, so String2887 begins at 108640.
        /// </summary>
        public static string String2886()
        {
            return fho[2886] ?? fhp(2886, 108638, 2);
        }

        public static string String2887()
        {
            return fho[2887] ?? fhp(2887, 108640, 29);
        }

        public static string String2888()
        {
            return fho[2888] ?? fhp(2888, 108669, 6);
        }

        public static string String2889()
        {
            return fho[2889] ?? fhp(2889, 108675, 14);
        }

        /// <summary>
        /// String2890 adds 42 to 108689 and reaches 108731; String2891 then adds 49 to reach
        /// 108780.
        /// </summary>
        public static string String2890()
        {
            return fho[2890] ?? fhp(2890, 108689, 42);
        }

        public static string String2891()
        {
            return fho[2891] ?? fhp(2891, 108731, 49);
        }

        public static string String2892()
        {
            return fho[2892] ?? fhp(2892, 108780, 7);
        }

        public static string String2893()
        {
            return fho[2893] ?? fhp(2893, 108787, 10);
        }

        /// <summary>
        /// String2894 and String2895 each pass 2, so 108797 moves to 108799 and then to 108801.
        /// </summary>
        public static string String2894()
        {
            return fho[2894] ?? fhp(2894, 108797, 2);
        }

        public static string String2895()
        {
            return fho[2895] ?? fhp(2895, 108799, 2);
        }

        public static string String2896()
        {
            return fho[2896] ?? fhp(2896, 108801, 18);
        }

        public static string String2897()
        {
            return fho[2897] ?? fhp(2897, 108819, 7);
        }

        /// <summary>
        /// String2897 and String2898 both pass 7: 108819 to 108826, then to 108833.
        /// </summary>
        public static string String2898()
        {
            return fho[2898] ?? fhp(2898, 108826, 7);
        }

        /// <summary>
        /// From 108833, adding 25 reaches 108858, the start of String2900.
        /// </summary>
        public static string String2899()
        {
            return fho[2899] ?? fhp(2899, 108833, 25);
        }

        public static string String2900()
        {
            return fho[2900] ?? fhp(2900, 108858, 9);
        }

        /// <summary>
        /// String2901 passes 1, moving only from 108867 to 108868, where String2902 begins.
        /// </summary>
        public static string String2901()
        {
            return fho[2901] ?? fhp(2901, 108867, 1);
        }

        public static string String2902()
        {
            return fho[2902] ?? fhp(2902, 108868, 7);
        }

        public static string String2903()
        {
            return fho[2903] ?? fhp(2903, 108875, 6);
        }

        /// <summary>
        /// 108881 + 20 = 108901, the second argument String2905 passes along with its 23.
        /// </summary>
        public static string String2904()
        {
            return fho[2904] ?? fhp(2904, 108881, 20);
        }

        public static string String2905()
        {
            return fho[2905] ?? fhp(2905, 108901, 23);
        }

        public static string String2906()
        {
            return fho[2906] ?? fhp(2906, 108924, 11);
        }

        public static string String2907()
        {
            return fho[2907] ?? fhp(2907, 108935, 15);
        }

        /// <summary>
        /// String2908 goes from 108950 by 23 to 108973, which String2909 takes up.
        /// </summary>
        public static string String2908()
        {
            return fho[2908] ?? fhp(2908, 108950, 23);
        }

        public static string String2909()
        {
            return fho[2909] ?? fhp(2909, 108973, 5);
        }

        public static string String2910()
        {
            return fho[2910] ?? fhp(2910, 108978, 9);
        }

        public static string String2911()
        {
            return fho[2911] ?? fhp(2911, 108987, 7);
        }

        /// <summary>
        /// 108994 + 10 = 109004, and String2913's 12 then reaches 109016.
        /// </summary>
        public static string String2912()
        {
            return fho[2912] ?? fhp(2912, 108994, 10);
        }

        public static string String2913()
        {
            return fho[2913] ?? fhp(2913, 109004, 12);
        }

        /// <summary>
        /// String2914 passes 57, carrying the chain from 109016 to 109073 for String2915.
        /// </summary>
        public static string String2914()
        {
            return fho[2914] ?? fhp(2914, 109016, 57);
        }

        public static string String2915()
        {
            return fho[2915] ?? fhp(2915, 109073, 42);
        }

        /// <summary>
        /// String2916 adds 37 to 109115, ending at 109152, where String2917 starts with 15.
        /// </summary>
        public static string String2916()
        {
            return fho[2916] ?? fhp(2916, 109115, 37);
        }

        public static string String2917()
        {
            return fho[2917] ?? fhp(2917, 109152, 15);
        }

        public static string String2918()
        {
            return fho[2918] ?? fhp(2918, 109167, 14);
        }

        /// <summary>
        /// 109181 + 25 = 109206, the start value passed by String2920.
        /// </summary>
        public static string String2919()
        {
            return fho[2919] ?? fhp(2919, 109181, 25);
        }

        public static string String2920()
        {
            return fho[2920] ?? fhp(2920, 109206, 9);
        }

        public static string String2921()
        {
            return fho[2921] ?? fhp(2921, 109215, 23);
        }

        /// <summary>
        /// String2922 covers 109238 for 5, reaching 109243 for String2923.
        /// </summary>
        public static string String2922()
        {
            return fho[2922] ?? fhp(2922, 109238, 5);
        }

        public static string String2923()
        {
            return fho[2923] ?? fhp(2923, 109243, 9);
        }

        public static string String2924()
        {
            return fho[2924] ?? fhp(2924, 109252, 12);
        }

        public static string String2925()
        {
            return fho[2925] ?? fhp(2925, 109264, 15);
        }

        public static string String2926()
        {
            return fho[2926] ?? fhp(2926, 109279, 10);
        }

        public static string String2927()
        {
            return fho[2927] ?? fhp(2927, 109289, 12);
        }

        /// <summary>
        /// String2928 passes 2 and String2929 passes 3, so 109301 becomes 109303 and then 109306.
        /// </summary>
        public static string String2928()
        {
            return fho[2928] ?? fhp(2928, 109301, 2);
        }

        public static string String2929()
        {
            return fho[2929] ?? fhp(2929, 109303, 3);
        }

        /// <summary>
        /// 109306 + 8 = 109314 for String2931.
        /// </summary>
        public static string String2930()
        {
            return fho[2930] ?? fhp(2930, 109306, 8);
        }

        public static string String2931()
        {
            return fho[2931] ?? fhp(2931, 109314, 7);
        }

        /// <summary>
        /// String2932 and String2933 both pass 9, stepping 109321 to 109330 and then to 109339.
        /// </summary>
        public static string String2932()
        {
            return fho[2932] ?? fhp(2932, 109321, 9);
        }

        public static string String2933()
        {
            return fho[2933] ?? fhp(2933, 109330, 9);
        }

        public static string String2934()
        {
            return fho[2934] ?? fhp(2934, 109339, 6);
        }

        public static string String2935()
        {
            return fho[2935] ?? fhp(2935, 109345, 6);
        }

        public static string String2936()
        {
            return fho[2936] ?? fhp(2936, 109351, 9);
        }

        /// <summary>
        /// 109360 + 14 = 109374, where String2938 begins.
        /// </summary>
        public static string String2937()
        {
            return fho[2937] ?? fhp(2937, 109360, 14);
        }

        public static string String2938()
        {
            return fho[2938] ?? fhp(2938, 109374, 11);
        }

        public static string String2939()
        {
            return fho[2939] ?? fhp(2939, 109385, 4);
        }

        /// <summary>
        /// String2940 adds 6 to 109389, reaching 109395.
        /// </summary>
        public static string String2940()
        {
            return fho[2940] ?? fhp(2940, 109389, 6);
        }

        public static string String2941()
        {
            return fho[2941] ?? fhp(2941, 109395, 7);
        }

        public static string String2942()
        {
            return fho[2942] ?? fhp(2942, 109402, 10);
        }

        public static string String2943()
        {
            return fho[2943] ?? fhp(2943, 109412, 5);
        }

        /// <summary>
        /// String2944 and String2945 each pass 2, moving 109417 to 109419 and then to 109421.
        /// </summary>
        public static string String2944()
        {
            return fho[2944] ?? fhp(2944, 109417, 2);
        }

        public static string String2945()
        {
            return fho[2945] ?? fhp(2945, 109419, 2);
        }

        public static string String2946()
        {
            return fho[2946] ?? fhp(2946, 109421, 7);
        }

        public static string String2947()
        {
            return fho[2947] ?? fhp(2947, 109428, 3);
        }

        /// <summary>
        /// From 109431, 8 reaches 109439, the second argument of String2949.
        /// </summary>
        public static string String2948()
        {
            return fho[2948] ?? fhp(2948, 109431, 8);
        }

        public static string String2949()
        {
            return fho[2949] ?? fhp(2949, 109439, 7);
        }

        public static string String2950()
        {
            return fho[2950] ?? fhp(2950, 109446, 9);
        }

        public static string String2951()
        {
            return fho[2951] ?? fhp(2951, 109455, 6);
        }

        public static string String2952()
        {
            return fho[2952] ?? fhp(2952, 109461, 6);
        }

        public static string String2953()
        {
            return fho[2953] ?? fhp(2953, 109467, 9);
        }

        /// <summary>
        /// String2954 adds 14 to 109476, giving 109490 for String2955.
        /// </summary>
        public static string String2954()
        {
            return fho[2954] ?? fhp(2954, 109476, 14);
        }

        public static string String2955()
        {
            return fho[2955] ?? fhp(2955, 109490, 11);
        }

        public static string String2956()
        {
            return fho[2956] ?? fhp(2956, 109501, 4);
        }

        public static string String2957()
        {
            return fho[2957] ?? fhp(2957, 109505, 6);
        }

        public static string String2958()
        {
            return fho[2958] ?? fhp(2958, 109511, 7);
        }

        public static string String2959()
        {
            return fho[2959] ?? fhp(2959, 109518, 7);
        }

        /// <summary>
        /// 109525 + 10 = 109535, the start of String2961.
        /// </summary>
        public static string String2960()
        {
            return fho[2960] ?? fhp(2960, 109525, 10);
        }

        public static string String2961()
        {
            return fho[2961] ?? fhp(2961, 109535, 5);
        }

        /// <summary>
        /// String2962 adds 7 to 109540, giving 109547.
        /// </summary>
        public static string String2962()
        {
            return fho[2962] ?? fhp(2962, 109540, 7);
        }

        public static string String2963()
        {
            return fho[2963] ?? fhp(2963, 109547, 8);
        }

        public static string String2964()
        {
            return fho[2964] ?? fhp(2964, 109555, 7);
        }

        public static string String2965()
        {
            return fho[2965] ?? fhp(2965, 109562, 11);
        }

        public static string String2966()
        {
            return fho[2966] ?? fhp(2966, 109573, 8);
        }

        /// <summary>
        /// String2967 passes 13 from 109581, reaching 109594 for String2968.
        /// </summary>
        public static string String2967()
        {
            return fho[2967] ?? fhp(2967, 109581, 13);
        }

        public static string String2968()
        {
            return fho[2968] ?? fhp(2968, 109594, 8);
        }

        public static string String2969()
        {
            return fho[2969] ?? fhp(2969, 109602, 10);
        }

        /// <summary>
        /// String2970, String2971 and String2972 each pass 5, stepping 109612 through 109617 and
        /// 109622 to 109627.
        /// </summary>
        public static string String2970()
        {
            return fho[2970] ?? fhp(2970, 109612, 5);
        }

        public static string String2971()
        {
            return fho[2971] ?? fhp(2971, 109617, 5);
        }

        public static string String2972()
        {
            return fho[2972] ?? fhp(2972, 109622, 5);
        }

        public static string String2973()
        {
            return fho[2973] ?? fhp(2973, 109627, 6);
        }

        public static string String2974()
        {
            return fho[2974] ?? fhp(2974, 109633, 5);
        }

        public static string String2975()
        {
            return fho[2975] ?? fhp(2975, 109638, 6);
        }

        /// <summary>
        /// String2976 passes 9 from 109644, ending at 109653.
        /// </summary>
        public static string String2976()
        {
            return fho[2976] ?? fhp(2976, 109644, 9);
        }

        public static string String2977()
        {
            return fho[2977] ?? fhp(2977, 109653, 6);
        }

        public static string String2978()
        {
            return fho[2978] ?? fhp(2978, 109659, 6);
        }

        public static string String2979()
        {
            return fho[2979] ?? fhp(2979, 109665, 9);
        }

        /// <summary>
        /// String2980 adds 14 to 109674 and reaches 109688.
        /// </summary>
        public static string String2980()
        {
            return fho[2980] ?? fhp(2980, 109674, 14);
        }

        public static string String2981()
        {
            return fho[2981] ?? fhp(2981, 109688, 10);
        }

        /// <summary>
        /// String2982 passes 16 from 109698 to 109714, the start of String2983.
        /// </summary>
        public static string String2982()
        {
            return fho[2982] ?? fhp(2982, 109698, 16);
        }

        public static string String2983()
        {
            return fho[2983] ?? fhp(2983, 109714, 4);
        }

        public static string String2984()
        {
            return fho[2984] ?? fhp(2984, 109718, 6);
        }

        public static string String2985()
        {
            return fho[2985] ?? fhp(2985, 109724, 6);
        }

        public static string String2986()
        {
            return fho[2986] ?? fhp(2986, 109730, 11);
        }

        public static string String2987()
        {
            return fho[2987] ?? fhp(2987, 109741, 8);
        }

        public static string String2988()
        {
            return fho[2988] ?? fhp(2988, 109749, 8);
        }

        /// <summary>
        /// String2989 passes 39 from 109757, ending at 109796, where String2990 starts.
        /// </summary>
        public static string String2989()
        {
            return fho[2989] ?? fhp(2989, 109757, 39);
        }

        public static string String2990()
        {
            return fho[2990] ?? fhp(2990, 109796, 11);
        }

        public static string String2991()
        {
            return fho[2991] ?? fhp(2991, 109807, 5);
        }

        /// <summary>
        /// String2992 adds 6 to 109812, reaching 109818.
        /// </summary>
        public static string String2992()
        {
            return fho[2992] ?? fhp(2992, 109812, 6);
        }

        public static string String2993()
        {
            return fho[2993] ?? fhp(2993, 109818, 13);
        }

        public static string String2994()
        {
            return fho[2994] ?? fhp(2994, 109831, 8);
        }

        /// <summary>
        /// 109839 + 15 = 109854 for String2996.
        /// </summary>
        public static string String2995()
        {
            return fho[2995] ?? fhp(2995, 109839, 15);
        }

        public static string String2996()
        {
            return fho[2996] ?? fhp(2996, 109854, 12);
        }

        public static string String2997()
        {
            return fho[2997] ?? fhp(2997, 109866, 14);
        }

        public static string String2998()
        {
            return fho[2998] ?? fhp(2998, 109880, 13);
        }

        public static string String2999()
        {
            return fho[2999] ?? fhp(2999, 109893, 8);
        }

        /// <summary>
        /// String3000 and String3001 both pass 20: 109901 to 109921, then to 109941.
        /// </summary>
        public static string String3000()
        {
            return fho[3000] ?? fhp(3000, 109901, 20);
        }

        public static string String3001()
        {
            return fho[3001] ?? fhp(3001, 109921, 20);
        }

        public static string String3002()
        {
            return fho[3002] ?? fhp(3002, 109941, 6);
        }

        /// <summary>
        /// String3003, String3004 and String3005 each pass 8, stepping 109947 through 109955 and
        /// 109963 to 109971.
        /// </summary>
        public static string String3003()
        {
            return fho[3003] ?? fhp(3003, 109947, 8);
        }

        public static string String3004()
        {
            return fho[3004] ?? fhp(3004, 109955, 8);
        }

        public static string String3005()
        {
            return fho[3005] ?? fhp(3005, 109963, 8);
        }

        /// <summary>
        /// String3006 and String3007 both pass 15: 109971 to 109986, then to 110001.
        /// </summary>
        public static string String3006()
        {
            return fho[3006] ?? fhp(3006, 109971, 15);
        }

        public static string String3007()
        {
            return fho[3007] ?? fhp(3007, 109986, 15);
        }

        public static string String3008()
        {
            return fho[3008] ?? fhp(3008, 110001, 9);
        }

        public static string String3009()
        {
            return fho[3009] ?? fhp(3009, 110010, 7);
        }

        /// <summary>
        /// String3010 passes 6 from 110017, reaching 110023.
        /// </summary>
        public static string String3010()
        {
            return fho[3010] ?? fhp(3010, 110017, 6);
        }

        public static string String3011()
        {
            return fho[3011] ?? fhp(3011, 110023, 9);
        }

        public static string String3012()
        {
            return fho[3012] ?? fhp(3012, 110032, 11);
        }

        public static string String3013()
        {
            return fho[3013] ?? fhp(3013, 110043, 11);
        }

        /// <summary>
        /// String3014 passes 32 from 110054, reaching 110086 for String3015.
        /// </summary>
        public static string String3014()
        {
            return fho[3014] ?? fhp(3014, 110054, 32);
        }

        public static string String3015()
        {
            return fho[3015] ?? fhp(3015, 110086, 7);
        }

        public static string String3016()
        {
            return fho[3016] ?? fhp(3016, 110093, 7);
        }

        public static string String3017()
        {
            return fho[3017] ?? fhp(3017, 110100, 8);
        }

        public static string String3018()
        {
            return fho[3018] ?? fhp(3018, 110108, 8);
        }

        /// <summary>
        /// String3019 and String3020 pass 4 each, then String3021 passes 3: 110116, 110120, 110124,
        /// 110127.
        /// </summary>
        public static string String3019()
        {
            return fho[3019] ?? fhp(3019, 110116, 4);
        }

        public static string String3020()
        {
            return fho[3020] ?? fhp(3020, 110120, 4);
        }

        public static string String3021()
        {
            return fho[3021] ?? fhp(3021, 110124, 3);
        }

        public static string String3022()
        {
            return fho[3022] ?? fhp(3022, 110127, 4);
        }

        public static string String3023()
        {
            return fho[3023] ?? fhp(3023, 110131, 5);
        }

        public static string String3024()
        {
            return fho[3024] ?? fhp(3024, 110136, 8);
        }

        public static string String3025()
        {
            return fho[3025] ?? fhp(3025, 110144, 9);
        }

        /// <summary>
        /// String3026 adds 16 to 110153 to reach 110169.
        /// </summary>
        public static string String3026()
        {
            return fho[3026] ?? fhp(3026, 110153, 16);
        }

        public static string String3027()
        {
            return fho[3027] ?? fhp(3027, 110169, 6);
        }

        public static string String3028()
        {
            return fho[3028] ?? fhp(3028, 110175, 6);
        }

        public static string String3029()
        {
            return fho[3029] ?? fhp(3029, 110181, 4);
        }

        /// <summary>
        /// String3030 adds 7 to 110185, reaching 110192.
        /// </summary>
        public static string String3030()
        {
            return fho[3030] ?? fhp(3030, 110185, 7);
        }

        public static string String3031()
        {
            return fho[3031] ?? fhp(3031, 110192, 6);
        }

        public static string String3032()
        {
            return fho[3032] ?? fhp(3032, 110198, 8);
        }

        public static string String3033()
        {
            return fho[3033] ?? fhp(3033, 110206, 11);
        }

        public static string String3034()
        {
            return fho[3034] ?? fhp(3034, 110217, 4);
        }

        public static string String3035()
        {
            return fho[3035] ?? fhp(3035, 110221, 5);
        }

        /// <summary>
        /// String3036 also passes 16, from 110226 to 110242.
        /// </summary>
        public static string String3036()
        {
            return fho[3036] ?? fhp(3036, 110226, 16);
        }

        public static string String3037()
        {
            return fho[3037] ?? fhp(3037, 110242, 4);
        }

        public static string String3038()
        {
            return fho[3038] ?? fhp(3038, 110246, 8);
        }

        public static string String3039()
        {
            return fho[3039] ?? fhp(3039, 110254, 11);
        }

        /// <summary>
        /// String3040 and String3041 both pass 18: 110265 to 110283, then to 110301.
        /// </summary>
        public static string String3040()
        {
            return fho[3040] ?? fhp(3040, 110265, 18);
        }

        public static string String3041()
        {
            return fho[3041] ?? fhp(3041, 110283, 18);
        }

        public static string String3042()
        {
            return fho[3042] ?? fhp(3042, 110301, 20);
        }

        public static string String3043()
        {
            return fho[3043] ?? fhp(3043, 110321, 11);
        }

        public static string String3044()
        {
            return fho[3044] ?? fhp(3044, 110332, 8);
        }

        /// <summary>
        /// String3045 passes 27 from 110340, reaching 110367.
        /// </summary>
        public static string String3045()
        {
            return fho[3045] ?? fhp(3045, 110340, 27);
        }

        public static string String3046()
        {
            return fho[3046] ?? fhp(3046, 110367, 18);
        }

        public static string String3047()
        {
            return fho[3047] ?? fhp(3047, 110385, 10);
        }

        /// <summary>
        /// String3048 passes 11 from 110395, reaching 110406.
        /// </summary>
        public static string String3048()
        {
            return fho[3048] ?? fhp(3048, 110395, 11);
        }

        public static string String3049()
        {
            return fho[3049] ?? fhp(3049, 110406, 9);
        }

        public static string String3050()
        {
            return fho[3050] ?? fhp(3050, 110415, 11);
        }

        public static string String3051()
        {
            return fho[3051] ?? fhp(3051, 110426, 14);
        }

        /// <summary>
        /// String3052 passes 17 from 110440; String3054 and String3055 also pass 17, from 110468 to
        /// 110485 and then to 110502.
        /// </summary>
        public static string String3052()
        {
            return fho[3052] ?? fhp(3052, 110440, 17);
        }

        public static string String3053()
        {
            return fho[3053] ?? fhp(3053, 110457, 11);
        }

        public static string String3054()
        {
            return fho[3054] ?? fhp(3054, 110468, 17);
        }

        public static string String3055()
        {
            return fho[3055] ?? fhp(3055, 110485, 17);
        }

        public static string String3056()
        {
            return fho[3056] ?? fhp(3056, 110502, 8);
        }

        public static string String3057()
        {
            return fho[3057] ?? fhp(3057, 110510, 13);
        }

        public static string String3058()
        {
            return fho[3058] ?? fhp(3058, 110523, 18);
        }

        /// <summary>
        /// 110541 + 26 = 110567, the start of String3060.
        /// </summary>
        public static string String3059()
        {
            return fho[3059] ?? fhp(3059, 110541, 26);
        }

        public static string String3060()
        {
            return fho[3060] ?? fhp(3060, 110567, 17);
        }

        public static string String3061()
        {
            return fho[3061] ?? fhp(3061, 110584, 13);
        }

        public static string String3062()
        {
            return fho[3062] ?? fhp(3062, 110597, 24);
        }

        public static string String3063()
        {
            return fho[3063] ?? fhp(3063, 110621, 14);
        }

        /// <summary>
        /// String3064 passes 33 from 110635 to 110668.
        /// </summary>
        public static string String3064()
        {
            return fho[3064] ?? fhp(3064, 110635, 33);
        }

        public static string String3065()
        {
            return fho[3065] ?? fhp(3065, 110668, 24);
        }

        public static string String3066()
        {
            return fho[3066] ?? fhp(3066, 110692, 15);
        }

        /// <summary>
        /// String3067 adds 20 to 110707, reaching 110727.
        /// </summary>
        public static string String3067()
        {
            return fho[3067] ?? fhp(3067, 110707, 20);
        }

        public static string String3068()
        {
            return fho[3068] ?? fhp(3068, 110727, 14);
        }

        public static string String3069()
        {
            return fho[3069] ?? fhp(3069, 110741, 22);
        }

        /// <summary>
        /// String3070 adds 29 to 110763, giving 110792.
        /// </summary>
        public static string String3070()
        {
            return fho[3070] ?? fhp(3070, 110763, 29);
        }

        public static string String3071()
        {
            return fho[3071] ?? fhp(3071, 110792, 16);
        }

        public static string String3072()
        {
            return fho[3072] ?? fhp(3072, 110808, 19);
        }

        public static string String3073()
        {
            return fho[3073] ?? fhp(3073, 110827, 27);
        }

        /// <summary>
        /// String3074 and String3075 both pass 28: 110854 to 110882, then to 110910.
        /// </summary>
        public static string String3074()
        {
            return fho[3074] ?? fhp(3074, 110854, 28);
        }

        public static string String3075()
        {
            return fho[3075] ?? fhp(3075, 110882, 28);
        }

        public static string String3076()
        {
            return fho[3076] ?? fhp(3076, 110910, 24);
        }

        public static string String3077()
        {
            return fho[3077] ?? fhp(3077, 110934, 27);
        }

        /// <summary>
        /// String3078 passes 31 from 110961, ending at 110992.
        /// </summary>
        public static string String3078()
        {
            return fho[3078] ?? fhp(3078, 110961, 31);
        }

        public static string String3079()
        {
            return fho[3079] ?? fhp(3079, 110992, 24);
        }

        public static string String3080()
        {
            return fho[3080] ?? fhp(3080, 111016, 27);
        }

        public static string String3081()
        {
            return fho[3081] ?? fhp(3081, 111043, 20);
        }

        /// <summary>
        /// String3082 passes 15 from 111063, giving 111078.
        /// </summary>
        public static string String3082()
        {
            return fho[3082] ?? fhp(3082, 111063, 15);
        }

        public static string String3083()
        {
            return fho[3083] ?? fhp(3083, 111078, 20);
        }

        /// <summary>
        /// String3084 passes 37 from 111098, reaching 111135.
        /// </summary>
        public static string String3084()
        {
            return fho[3084] ?? fhp(3084, 111098, 37);
        }

        public static string String3085()
        {
            return fho[3085] ?? fhp(3085, 111135, 20);
        }

        public static string String3086()
        {
            return fho[3086] ?? fhp(3086, 111155, 28);
        }

        public static string String3087()
        {
            return fho[3087] ?? fhp(3087, 111183, 30);
        }

        public static string String3088()
        {
            return fho[3088] ?? fhp(3088, 111213, 22);
        }

        /// <summary>
        /// String3089 passes 1, moving from 111235 to 111236.
        /// </summary>
        public static string String3089()
        {
            return fho[3089] ?? fhp(3089, 111235, 1);
        }

        public static string String3090()
        {
            return fho[3090] ?? fhp(3090, 111236, 5);
        }

        public static string String3091()
        {
            return fho[3091] ?? fhp(3091, 111241, 10);
        }

        public static string String3092()
        {
            return fho[3092] ?? fhp(3092, 111251, 2);
        }

        /// <summary>
        /// String3093 adds 21 to 111253, reaching 111274.
        /// </summary>
        public static string String3093()
        {
            return fho[3093] ?? fhp(3093, 111253, 21);
        }

        public static string String3094()
        {
            return fho[3094] ?? fhp(3094, 111274, 8);
        }

        public static string String3095()
        {
            return fho[3095] ?? fhp(3095, 111282, 19);
        }

        /// <summary>
        /// String3096 passes 1 and String3097 passes 2: 111301 to 111302, then to 111304.
        /// </summary>
        public static string String3096()
        {
            return fho[3096] ?? fhp(3096, 111301, 1);
        }

        public static string String3097()
        {
            return fho[3097] ?? fhp(3097, 111302, 2);
        }

        public static string String3098()
        {
            return fho[3098] ?? fhp(3098, 111304, 18);
        }

        /// <summary>
        /// String3099 adds 34 to 111322 and reaches 111356.
        /// </summary>
        public static string String3099()
        {
            return fho[3099] ?? fhp(3099, 111322, 34);
        }

        public static string String3100()
        {
            return fho[3100] ?? fhp(3100, 111356, 17);
        }

        public static string String3101()
        {
            return fho[3101] ?? fhp(3101, 111373, 11);
        }

        /// <summary>
        /// String3102 passes 8 from 111384, reaching 111392.
        /// </summary>
        public static string String3102()
        {
            return fho[3102] ?? fhp(3102, 111384, 8);
        }

        public static string String3103()
        {
            return fho[3103] ?? fhp(3103, 111392, 7);
        }

        public static string String3104()
        {
            return fho[3104] ?? fhp(3104, 111399, 7);
        }

        public static string String3105()
        {
            return fho[3105] ?? fhp(3105, 111406, 11);
        }

        /// <summary>
        /// String3105 and String3106 both pass 11: 111406 to 111417, then to 111428.
        /// </summary>
        public static string String3106()
        {
            return fho[3106] ?? fhp(3106, 111417, 11);
        }

        public static string String3107()
        {
            return fho[3107] ?? fhp(3107, 111428, 14);
        }

        public static string String3108()
        {
            return fho[3108] ?? fhp(3108, 111442, 12);
        }

        public static string String3109()
        {
            return fho[3109] ?? fhp(3109, 111454, 14);
        }

        /// <summary>
        /// String3110 adds 12 to 111468, reaching 111480.
        /// </summary>
        public static string String3110()
        {
            return fho[3110] ?? fhp(3110, 111468, 12);
        }

        public static string String3111()
        {
            return fho[3111] ?? fhp(3111, 111480, 4);
        }

        public static string String3112()
        {
            return fho[3112] ?? fhp(3112, 111484, 9);
        }

        public static string String3113()
        {
            return fho[3113] ?? fhp(3113, 111493, 5);
        }

        /// <summary>
        /// String3114 and String3115 both pass 4: 111498 to 111502, then to 111506.
        /// </summary>
        public static string String3114()
        {
            return fho[3114] ?? fhp(3114, 111498, 4);
        }

        public static string String3115()
        {
            return fho[3115] ?? fhp(3115, 111502, 4);
        }

        public static string String3116()
        {
            return fho[3116] ?? fhp(3116, 111506, 5);
        }

        public static string String3117()
        {
            return fho[3117] ?? fhp(3117, 111511, 6);
        }

        /// <summary>
        /// String3118 and String3119 each pass 5: 111517 to 111522, then to 111527.
        /// </summary>
        public static string String3118()
        {
            return fho[3118] ?? fhp(3118, 111517, 5);
        }

        public static string String3119()
        {
            return fho[3119] ?? fhp(3119, 111522, 5);
        }

        public static string String3120()
        {
            return fho[3120] ?? fhp(3120, 111527, 4);
        }

        public static string String3121()
        {
            return fho[3121] ?? fhp(3121, 111531, 9);
        }

        public static string String3122()
        {
            return fho[3122] ?? fhp(3122, 111540, 12);
        }

        /// <summary>
        /// String3123 passes 1 from 111552, so String3124 begins at 111553.
        /// </summary>
        public static string String3123()
        {
            return fho[3123] ?? fhp(3123, 111552, 1);
        }

        public static string String3124()
        {
            return fho[3124] ?? fhp(3124, 111553, 12);
        }

        public static string String3125()
        {
            return fho[3125] ?? fhp(3125, 111565, 16);
        }

        /// <summary>
        /// String3126 passes 15 from 111581, reaching 111596.
        /// </summary>
        public static string String3126()
        {
            return fho[3126] ?? fhp(3126, 111581, 15);
        }

        public static string String3127()
        {
            return fho[3127] ?? fhp(3127, 111596, 6);
        }

        /// <summary>
        /// String3128 is the last accessor: 111602 + 19 = 111621 closes the chain, 5842 past the
        /// 105779 where String2809 starts.
        /// </summary>
        public static string String3128()
        {
            return fho[3128] ?? fhp(3128, 111602, 19);
        }
    }
}
