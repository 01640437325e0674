/*
 * Holds one set of GOST R 34.10-94 domain parameters (the prime modulus p, the prime q and the
 * base a) as fixed-width word arrays. It also holds an optional precomputed table for raising a to
 * powers. A static constructor builds ten built-in sets and seeds a Hashtable keyed by value with
 * them. GetParams builds a candidate from bytes and returns the cached equal instance if one
 * exists; otherwise it runs ValidateParams and caches the candidate. Equal sets therefore share
 * one instance and one comb table, which SetOptLevel fills or reloads under a lock and
 * GetCombCompA reads under the same lock.
 */
using System;
using System.Collections;

namespace Garrevik.Security.Core
{
	/// <summary>
	/// Параметры ГОСТ Р 34-10-94
	/// </summary>
	public sealed class GOST3410Params
	{
		/// Фиксированные наборы параметров
		public static readonly GOST3410Params DEFAULT_1;
		public static readonly GOST3410Params DEFAULT_2;
		public static readonly GOST3410Params DEFAULT_3;
		public static readonly GOST3410Params DEFAULT_4;
		public static readonly GOST3410Params DEFAULT_5;
		public static readonly GOST3410Params DEFAULT_6;
		public static readonly GOST3410Params DEFAULT_7;
		public static readonly GOST3410Params DEFAULT_8;
		public static readonly GOST3410Params DEFAULT_9;
		public static readonly GOST3410Params DEFAULT_10;

		// Модуль p
		private readonly uint[] p;
		// Простое q
		private readonly uint[] q;
		// Генератор a
		private readonly uint[] a;
		// Опорные значения для ускоренного возведения а в степень
		private uint[][] combCompA = null;

		/// <summary>
		/// Runs once before the class is first used, so the built-in sets and paramStore exist
		/// before any GetParams call. The built-in sets go straight into the table without passing
		/// through ValidateParams.
		/// </summary>
		static GOST3410Params()
		{
			// The first set's p and a carry sixteen leading zero words, so they use only half of
			// their 32-word arrays, while the other nine sets fill all 32 words. Every q has eight
			// words and is padded by the uint[] constructor.
			DEFAULT_1 = new GOST3410Params(
				new uint[] { 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u,
					4001460910u, 2308333711u, 3063110072u, 2662869609u, 2235896034u, 2541374819u, 3164025388u, 3856413574u,
					3926528691u, 1139349775u, 588739897u, 2220374392u, 1806746437u, 3513096046u, 4061748937u, 2982377955u },
				new uint[] { 2559663742u, 3357957855u, 3450019464u, 4064807389u, 2959392199u, 677238029u, 1921642668u, 1867111725u },
				new uint[] { 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u,
					2660631317u, 13137738u, 2257945300u, 2950570279u, 2947360056u, 3031836426u, 1870432311u, 3037548786u,
					108353924u, 2761838739u, 81152190u, 716548785u, 2394827988u, 1791219785u, 1528048294u, 3458458140u });

			DEFAULT_2 = new GOST3410Params(
				new uint[] { 2878289811u, 2203472542u, 2266305729u, 4102839484u, 3883609935u, 3382863674u, 3267454269u, 2828550288u, 3232527223u, 1364828779u, 4015624349u, 1285047907u, 309387622u, 1403396934u, 1760732458u, 27499410u,
					345040532u, 3237020853u, 2368607383u, 265073784u, 4186767849u, 1973486219u, 2503399698u, 3729929938u, 3710894998u, 3077657433u, 1296136312u, 241112823u, 407313953u, 298372708u, 2815943062u, 4200010797u },
				new uint[] { 3166710944u, 3461285715u, 3960868958u, 3855954090u, 13868849u, 1904487090u, 3275006571u, 1599565327u },
				new uint[] { 947109860u, 2717846597u, 3121792376u, 1549975411u, 3621481174u, 522970976u, 3154829830u, 2107904712u,
					3727607222u, 728787770u, 3419699003u, 3737573851u, 445701427u, 2334572384u, 2999241203u, 3870713132u,
					1836170796u, 3767512387u, 1705048122u, 672052610u, 2829020645u, 3407295247u, 3389710799u, 2968472604u,
					1003821641u, 1502653041u, 970458257u, 438500321u, 1934833718u, 3423974636u, 1169822171u, 54134788u });

			DEFAULT_3 = new GOST3410Params(
				new uint[] { 3034734331u, 26098827u, 2270191146u, 1733639262u, 3696673425u, 1266569097u, 3527345136u, 863495946u, 688081053u, 3591272513u, 2369619230u, 3679655876u, 2266906800u, 1109967799u, 2418631620u, 3084410194u,
					3114961138u, 2950425384u, 3666373078u, 3749997085u, 2559725202u, 1432468841u, 806067677u, 97666997u, 2452461180u, 3137496856u, 2177203472u, 3857674963u, 3873100834u, 1036528289u, 4157614406u, 1369735391u },
				new uint[] { 2535731876u, 924289840u, 3180730715u, 2000128427u, 805246297u, 1259826641u, 1974874710u, 3998937807u },
				new uint[] { 2412996401u, 594957499u, 3827261215u, 2220091164u, 2752839618u, 740677909u, 815684910u, 1654825580u,
					1897001980u, 2035715503u, 2686977071u, 3785697796u, 2306890765u, 3919684713u, 3359950794u, 3152962140u,
					813205644u, 495316648u, 2213653851u, 3303438190u, 2384070480u, 2435708495u, 2039833753u, 4058088007u,
					1527472354u, 1663753432u, 3482642885u, 1339159473u, 165158656u, 3207248075u, 2250956669u, 1085879962u });

			DEFAULT_4 = new GOST3410Params(
				new uint[] { 3331792837u, 1965339404u, 2417542630u, 568202569u, 2536932687u, 1453783214u, 3864689216u, 1177727420u, 4029980668u, 2949319184u, 829921055u, 3244370652u, 3683421385u, 952566309u, 3372028591u, 4028308742u,
					1309333245u, 3870003545u, 376224242u, 4229373330u, 4039932778u, 1798100986u, 875219938u, 3375454786u, 3581325804u, 3463948643u, 360660235u, 3647639216u, 2968735786u, 3526889499u, 85025588u, 4058363819u },
				new uint[] { 2963104588u, 277454039u, 3569592165u, 1946411096u, 280001633u, 2793978546u, 3279898462u, 814417415u },
				new uint[] { 1025946727u, 3645521916u, 2641477517u, 3096658052u, 326264051u, 3270109974u, 3701609656u, 3162277668u,
					2234738500u, 2471482095u, 1497627117u, 192174992u, 2856241367u, 215781736u, 611890788u, 2732718331u,
					1456403095u, 804159195u, 139130694u, 1100711247u, 2902641726u, 910622510u, 437837131u, 3946595575u,
					4067710344u, 43403623u, 1162267793u, 2277640187u, 2402086120u, 3794354024u, 962348804u, 2936322741u });

			DEFAULT_5 = new GOST3410Params(
				new uint[] { 2642994903u, 4264760253u, 779377788u, 3710564846u, 1257490569u, 2659483111u, 1244887102u, 2794177285u, 2293899123u, 2355801994u, 3008385823u, 408208259u, 2093205600u, 4292338401u, 113505851u, 1032473603u,
					1290221890u, 2797852037u, 3046756201u, 1591190468u, 2839227284u, 2071025595u, 438043706u, 3021916246u, 1818314217u, 950407568u, 1843450670u, 1445237846u, 2642319770u, 232414343u, 2614989310u, 307098089u },
				new uint[] { 4208793978u, 3172573620u, 1698622711u, 3970225826u, 723484553u, 996417424u, 373423029u, 1429557167u },
				new uint[] { 1950870897u, 1446053273u, 118166112u, 2571609544u, 3366478428u, 4056884523u, 1081815839u, 2480290269u,
					3518642470u, 1457441433u, 768619829u, 1126801897u, 1517171414u, 4101538521u, 1622733066u, 3405740397u,
					332240401u, 4166245046u, 3529651331u, 3831990384u, 2224264058u, 438912037u, 2561589984u, 1948262998u,
					876674716u, 410259150u, 1734716421u, 4210042022u, 1258450558u, 1082671233u, 2660642430u, 1598036707u });

			DEFAULT_6 = new GOST3410Params(
				new uint[] { 2163278547u, 722456935u, 3496591994u, 813357778u, 3295021337u, 81504853u, 3585657968u, 653457313u, 2442889484u, 3058877454u, 89005715u, 108223299u, 3618798061u, 3750822400u, 484041128u, 838765078u,
					1055754667u, 131017406u, 2185407645u, 3990732696u, 3593264593u, 3931070229u, 3550751334u, 2008928915u, 2990694592u, 4068216605u, 362055188u, 3580343919u, 2835528353u, 443133499u, 3467492227u, 3818506677u },
				new uint[] { 4042605764u, 413844020u, 4135841843u, 1360750018u, 374449671u, 2346331497u, 3147789096u, 1733304649u },
				new uint[] { 1808534351u, 2914224284u, 503754194u, 1019255690u, 3068976863u, 1945126450u, 1499391013u, 382639u,
					1599790660u, 3407750886u, 641492771u, 1204789871u, 2660471656u, 510358935u, 863522014u, 1572706836u,
					2744347103u, 3651119196u, 3234923073u, 3288400707u, 4081750329u, 980446449u, 645385210u, 525831531u,
					1828448417u, 606928073u, 1262183738u, 1198396510u, 945996172u, 3288258597u, 2097084236u, 3676330993u });

			DEFAULT_7 = new GOST3410Params(
				new uint[] { 3392880430u, 4003452003u, 399807893u, 2850509198u, 1818482932u, 3947700945u, 220770059u, 2285498489u, 4163411552u, 990073607u, 2226764634u, 511083934u, 1213253232u, 3350666253u, 4165772256u, 3603003390u,
					2675485144u, 1127362728u, 2211283618u, 2998257571u, 812220455u, 2238762423u, 2616201332u, 2795279907u, 881337520u, 3308753365u, 1013610698u, 3063815419u, 674661905u, 2744644879u, 1411258075u, 881704543u },
				new uint[] { 3403995231u, 2160150384u, 1259119758u, 2247819433u, 91923628u, 3292948705u, 2132383447u, 354848985u },
				new uint[] { 3190281810u, 4075938617u, 3664986641u, 3092973230u, 1306670762u, 2411653951u, 450676012u, 3560461175u,
					2122533482u, 1367423079u, 2324356051u, 2774298791u, 3937516154u, 119100550u, 2007692518u, 167752831u,
					1805483589u, 2966449539u, 3618489651u, 279697495u, 2212966783u, 2126983784u, 3064578189u, 638289368u,
					1213634250u, 968981271u, 4031042016u, 1346932790u, 2882765253u, 3871310522u, 891951871u, 325452207u });

			DEFAULT_8 = new GOST3410Params(
				new uint[] { 2458311642u, 2448216003u, 101360985u, 2199446182u, 972405392u, 2764727649u, 1471309631u, 2979122437u, 2314077684u, 3471949075u, 1350830119u, 341361416u, 1372486222u, 4113855531u, 4212257908u, 1016035451u,
					286866339u, 79750844u, 2723611071u, 2293177529u, 3103606545u, 3634333923u, 725080403u, 374610929u, 3856381080u, 2604527926u, 1505266703u, 2544091400u, 2074029395u, 399857628u, 3568289488u, 2807358073u },
				new uint[] { 3378964915u, 3099053528u, 804321338u, 4168103619u, 2403476366u, 3305801580u, 3549488189u, 1739981119u },
				new uint[] { 2124165270u, 1735348707u, 3002697804u, 4037812566u, 2006226676u, 283134414u, 3622124939u, 2069575275u,
					442501349u, 426116517u, 1586086681u, 229373963u, 2668717001u, 2046611843u, 685434345u, 76026291u,
					1880128439u, 1902084617u, 465165838u, 871247853u, 1649755983u, 2271870181u, 3942313713u, 3411686112u,
					3586573040u, 4228592711u, 120145909u, 3032713062u, 1771283251u, 4228273806u, 1397413229u, 590927657u });

			DEFAULT_9 = new GOST3410Params(
				new uint[] { 2979267434u, 3457422237u, 920011413u, 2926334204u, 1266509272u, 3007344915u, 1724552179u, 2204449032u, 3999497188u, 671423878u, 1629909165u, 2067803145u, 3089169015u, 3654953416u, 286950550u, 3664520730u,
					1408050478u, 1300916642u, 58123949u, 3678133459u, 829725257u, 437799823u, 3664610499u, 485515153u, 431353141u, 611230806u, 763728523u, 2702404237u, 240811612u, 1984669840u, 539599155u, 1818434077u },
				new uint[] { 2517763191u, 3742316694u, 1653501770u, 2295872659u, 541860111u, 4066557131u, 2108572931u, 1427264089u },
				new uint[] { 1058543365u, 732591512u, 4265496399u, 3318085142u, 3777155065u, 3956842232u, 499633803u, 4117546571u,
					1129868416u, 4056216941u, 3580989405u, 1982860259u, 913850969u, 3391466206u, 1514684260u, 3223986383u,
					1242626497u, 2311336926u, 4264677987u, 3871962694u, 1621570028u, 3404511052u, 2188980279u, 837341033u,
					542885694u, 1517338105u, 1046197889u, 3669290681u, 3342060203u, 795294791u, 1578027666u, 489257006u });

			DEFAULT_10 = new GOST3410Params(
				new uint[] { 3573269515u, 1747084910u, 4054498676u, 268164051u, 3338157157u, 134296992u, 3671379742u, 1767486014u, 4238585933u, 3183499635u, 316370360u, 2461183283u, 3848967040u, 2491348002u, 669763525u, 989948516u,
					3407242914u, 3031258093u, 4010511478u, 1365387925u, 1882770149u, 1517859610u, 58479317u, 3172535693u, 3683189573u, 1342294947u, 217125180u, 192525757u, 4022935553u, 1750610676u, 4129652628u, 2908049937u },
				new uint[] { 2450226058u, 1059024721u, 2512171179u, 1552123150u, 3888154694u, 495672751u, 657490307u, 3670394603u },
				new uint[] { 3427280035u, 4016207996u, 1732297308u, 3142258656u, 3281781119u, 3455669388u, 12477010u, 993726649u,
					23319501u, 2935743742u, 2958869109u, 2261955382u, 2796215244u, 3183882332u, 1072201636u, 1917738244u,
					2747872685u, 158029146u, 1575151303u, 1591750221u, 3263658717u, 1972344555u, 1247555754u, 1976433631u,
					3789803063u, 1137340994u, 3162695556u, 301256494u, 243443751u, 3402784770u, 3213568883u, 1405457626u });


			// Each set is stored as both key and value, so a lookup with any candidate equal to it
			// returns this canonical instance.
			paramStore = new Hashtable();
			paramStore.Add(DEFAULT_1, DEFAULT_1);
			paramStore.Add(DEFAULT_2, DEFAULT_2);
			paramStore.Add(DEFAULT_3, DEFAULT_3);
			paramStore.Add(DEFAULT_4, DEFAULT_4);
			paramStore.Add(DEFAULT_5, DEFAULT_5);
			paramStore.Add(DEFAULT_6, DEFAULT_6);
			paramStore.Add(DEFAULT_7, DEFAULT_7);
			paramStore.Add(DEFAULT_8, DEFAULT_8);
			paramStore.Add(DEFAULT_9, DEFAULT_9);
			paramStore.Add(DEFAULT_10, DEFAULT_10);
		}

		/// <summary>
		/// Copies p and a as given, so they must already be 32 words long. q is right-aligned into
		/// a fresh 32-word array: an 8-word q lands in indices 24 to 31 with zeros in front.
		/// Cloning keeps later changes to the caller's arrays out of the instance.
		/// </summary>
		private GOST3410Params(uint[] vp, uint[] vq, uint[] va)
		{
			this.p = (uint[])vp.Clone();
			this.a = (uint[])va.Clone();
			this.q = new uint[32];
			Array.Copy(vq, 0, q, 32 - vq.Length, vq.Length);
		}

		private GOST3410Params(byte[] vp, byte[] vq, byte[] va)
		{
			// Only coarse size checks happen here: p must report 0x40 or 0x80 bytes (512 or 1024
			// bits), a may not be longer than p, and q must report 0x20 bytes (256 bits). Exact
			// bit ranges and primality are left to ValidateParams, which GetParams runs only on a
			// cache miss.
			int pWordBytes = Utils.WordByteLength(vp);
			if (pWordBytes != 0x40 && pWordBytes != 0x80)
			{
				throw new ArgumentException("condition 2^509 < p < 2^512 || 2^1020 < p < 2^1024 is not met");
			}
			if (Utils.WordByteLength(va) > pWordBytes)
			{
				throw new ArgumentException("condition 1 < а < р-1 is not met");
			}
			if (Utils.WordByteLength(vq) != 0x20)
			{
				throw new ArgumentException("condition 2^254 < q < 2^256 is not met");
			}
			// All three values become 32-word arrays, the same width the built-in sets use.
			this.p = Utils.FromByteArray(vp, 32);
			this.a = Utils.FromByteArray(va, 32);
			this.q = Utils.FromByteArray(vq, 32);
		}

		// Снэшированные параметры
		private static Hashtable paramStore;

		/// <summary>
		/// Возвращает экземпляр GOST3410Params для заданных параметров
		/// </summary>
		public static GOST3410Params GetParams(
			byte[] p,
			byte[] q,
			byte[] a)
		{
			// The constructor throws on wrongly sized input before the cache is consulted. Because
			// the lookup uses value equality, input equal to any cached set returns that cached
			// instance.
			GOST3410Params param = new GOST3410Params(p, q, a);
			object cachedParam = paramStore[param];
			if (cachedParam == null)
			{
				// Validation (two primality tests and a modular power) runs only for sets not yet
				// cached, and before the lock, so a failing set throws without ever entering the
				// store.
				param.ValidateParams();
				// Hashtable allows concurrent readers but only one writer, so misses add under a
				// lock. A set that another thread stored meanwhile is returned instead.
				lock (paramStore)
				{
					cachedParam = paramStore[param];
					if (cachedParam == null)
					{
						paramStore.Add(param, param);
						return param;
					}
				}
			}
			// On a hit the candidate is dropped and the cached instance is returned, so callers
			// share its comb table.
			param = null;
			return (GOST3410Params)cachedParam;
		}

		/// <summary>
		/// Представляет p в виде байтового массива
		/// </summary>
		public byte[] GetP()
		{
			// p's output width is its word length times four bytes. GetA below also uses p's
			// width, so a is padded to p's size rather than trimmed to its own.
			return Utils.ToByteArray(p, 4 * Utils.WordLength(p));
		}

		/// <summary>
		/// Представляет q в виде байтового массива
		/// </summary>
		public byte[] GetQ()
		{
			// q is always written as 32 bytes, the only size the byte constructor accepts.
			return Utils.ToByteArray(q, 32);
		}

		/// <summary>
		/// Представляет a в виде байтового массива
		/// </summary>
		public byte[] GetA()
		{
			return Utils.ToByteArray(a, 4 * Utils.WordLength(p));
		}

		/// <summary>
		/// The internal getters hand out the live arrays, not copies, so callers such as
		/// GOST3410Sign must treat them as read-only.
		/// </summary>
		internal uint[] GetInternalP()
		{
			return p;
		}

		internal uint[] GetInternalQ()
		{
			return q;
		}

		internal uint[] GetInternalA()
		{
			return a;
		}

		internal uint[][] GetCombCompA()
		{
			// Taking the same lock as SetOptLevel means a reader gets either the old table or the
			// fully built new one, never one still being filled.
			lock (this)
			{
				return combCompA;
			}
		}

		public byte[] SetOptLevel(int optLevel)
		{
			lock (this)
			{
				// A width of 0 clears the table and returns an empty array, which
				// SetOptLevel(byte[]) turns back into a null table.
				int width = Utils.GetWidthByOptLevel(optLevel);
				if (width == 0)
				{
					combCompA = null;
					return new byte[0];
				}
				else
				{
					// The table has 1 << width entries of 32 words each, so width 4 gives 16
					// entries. a is first converted with ToInternalDomain and the table is filled
					// from that value. The exported bytes can later go to SetOptLevel(byte[]) to
					// restore the table without recomputing it.
					GFp gfp = new GFp(p, true);
					uint[] iA = new uint[32];
					combCompA = new uint[1 << width][];
					for (int i = (1 << width) - 1; i >= 0; i--)
					{
						combCompA[i] = new uint[32];
					}
					gfp.ToInternalDomain(a, iA);
					gfp.SetCombPrecomp(iA, width, combCompA);
					return gfp.ExportPrecomp(combCompA);
				}
			}
		}

		public void SetOptLevel(byte[] optData)
		{
			lock (this)
			{
				// An empty array means no table, mirroring width 0 above. Any other data is
				// rebuilt against this set's p.
				if (optData.Length != 0)
				{
					combCompA = GFp.ImportPrecomp(p, optData);
				}
				else
				{
					combCompA = null;
				}
			}
		}

		public override bool Equals(object obj)
		{
			// Reference equality settles the usual case, where both sides are the same cached
			// instance. A null or foreign obj fails the type test and returns false.
			if (this == obj)
			{
				return true;
			}
			if (!(obj is GOST3410Params))
			{
				return false;
			}
			GOST3410Params anotherParams = (GOST3410Params)obj;
			if (!BigInt.Equals(p, anotherParams.p))
			{
				return false;
			}
			if (!BigInt.Equals(q, anotherParams.q))
			{
				return false;
			}
			if (!BigInt.Equals(a, anotherParams.a))
			{
				return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Combines the three value hashes with a multiplier of 31, so sets that are equal
			// under Equals hash alike, which the Hashtable cache depends on.
			int result = BigInt.GetHashCode(p);
			result = 31 * result + BigInt.GetHashCode(q);
			result = 31 * result + BigInt.GetHashCode(a);
			return result;
		}

		private void ValidateParams()
		{
			// Size checks come before the costlier primality tests, and each failure throws
			// ArgumentException naming the condition that was broken.
			GFp gfp = new GFp(p);
			BigInt bigInt = gfp.bigInt;

			// 2^509 < p < 2^512 || 2^1020 < p < 2^1024
			int pBitLength = BigInt.BitLength(p);
			// Accepted bit lengths are 510 to 512 and 1021 to 1024. For example, 512 passes, while
			// 513 and 1020 fail.
			if (pBitLength <= 509 || pBitLength > 1024 || (pBitLength > 512 && pBitLength <= 1020))
			{
				throw new ArgumentException("condition 2^509 < p < 2^512 || 2^1020 < p < 2^1024 is not met");
			}

			if (!BigInt.IsPrime(p))
			{
				throw new ArgumentException("parameter p is not prime");
			}

			// 1 < а < р-1
			uint[] pMinusOne = new uint[32];
			// p - 1 serves both the bound on a and the divisibility test below. A bit length of 1
			// or less means a is 0 or 1, so together with the comparison, a must lie strictly
			// between 1 and p - 1.
			bigInt.Subtract(p, bigInt.one, pMinusOne);
			if (BigInt.BitLength(a) <= 1 || BigInt.Compare(a, pMinusOne) >= 0)
			{
				throw new ArgumentException("condition 1 < a < p - 1 is not met");
			}

			// 2^254 < q < 2^256
			int qBitLength = BigInt.BitLength(q);
			if (qBitLength != 255 && qBitLength != 256)
			{
				throw new ArgumentException("condition 2^254 < q < 2^256 is not met");
			}

			if (!BigInt.IsPrime(q))
			{
				throw new ArgumentException("parameter q is not prime");
			}

			// (р - 1) mod q = 0
			uint[] pModq = new uint[32];
			// p - 1 is copied into a 64-word buffer, the same double width GOST3410Sign uses for
			// res when it calls Divide, and only the remainder is kept.
			uint[] pMinusOneWide = new uint[64];
			Utils.Copy(pMinusOne, pMinusOneWide);
			bigInt.Divide(pMinusOneWide, q, null, pModq);
			if (!BigInt.Equals(pModq, bigInt.zero))
			{
				throw new ArgumentException("parameter q doesn't divide p - 1");
			}

			// Since a > 1 and q is prime, a^q = 1 mod p means a has order exactly q, the subgroup
			// the signatures work in.
			uint[] aPowq = new uint[32];
			gfp.ModPow(a, q, aPowq);
			if (!BigInt.Equals(aPowq, bigInt.one))
			{
				throw new ArgumentException("condition a^q (mod p) = 1 is not met");
			}
		}
	}
}
