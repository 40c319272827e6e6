/*
 * Fixed data for the village, held as static readonly fields of the FordVillage partial class:
 * palettes, compass and facing names, the trade tables, the order book, market stock and recipes,
 * salvage sites, roosts, patrol routes and cached shader property ids. Each field is set once when
 * the class initialises, some through calls such as Shader.PropertyToID and the job step builders,
 * and every FordVillage instance shares the same values. Several arrays line up entry for entry,
 * such as the trade tables in the order of the trade constants, so keep their lengths and orders
 * the same when editing. Within this file the initialisers run in the order written.
 */
using System.Collections.Generic;
using Actor.Sdk;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Actor.Presentation
{
public sealed partial class FordVillage : MonoBehaviour
{
    /// <summary>
    /// The HUD palette runs from here to HudSocket. Every colour in it is opaque except
    /// HudPanelBase. Color32 stores each channel as a byte from 0 to 255, so these values are exact
    /// rather than rounded floats.
    /// </summary>
    private static readonly Color32 HudInk = new Color32(40, 33, 39, 255);

    /// <summary>
    /// Alpha 249 of 255 is about 98 percent opacity, so a trace of what lies behind a panel can
    /// show through. It is the only HUD colour here below 255.
    /// </summary>
    private static readonly Color32 HudPanelBase = new Color32(48, 40, 44, 249);

    private static readonly Color32 HudLeather = new Color32(78, 58, 55, 255);

    private static readonly Color32 HudRim = new Color32(112, 84, 70, 255);

    /// <summary>
    /// HudPaper is the brightest HUD tone, with channels 239, 222 and 188. HudMuted, HudGold and
    /// HudJade are also light. HudInk, HudLeather and HudSocket stay far darker.
    /// </summary>
    private static readonly Color32 HudPaper = new Color32(239, 222, 188, 255);

    private static readonly Color32 HudMuted = new Color32(193, 173, 151, 255);

    private static readonly Color32 HudGold = new Color32(223, 173, 107, 255);

    private static readonly Color32 HudJade = new Color32(169, 204, 168, 255);

    private static readonly Color32 HudSocket = new Color32(55, 46, 48, 255);

    /// <summary>
    /// Eight compass abbreviations run clockwise from north, 45 degrees apart. Index k names the
    /// direction k × 45 degrees round, so index 2 is east and index 5 is south-west.
    /// FlatCompassNames holds the same eight points counterclockwise, so the two agree only at
    /// index 0 (north) and index 4 (south).
    /// </summary>
    private static readonly string[] WindNames = new string[] { "С", "СВ", "В", "ЮВ", "Ю", "ЮЗ", "З", "СЗ" };

    /// <summary>
    /// Five fixed integers, kept in the order shown. Any index into it must lie from 0 to 4.
    /// </summary>
    private static readonly int[] PocketStamps = new int[] { 11415, 25255, 25230, 23497, 31118 };

    /// <summary>
    /// A static cache keyed by character, shared by every FordVillage instance. The readonly
    /// modifier fixes only the dictionary reference, so entries can still be added or removed.
    /// Entries outlive any one instance, and survive a scene reload while the same script domain
    /// stays loaded.
    /// </summary>
    private static readonly Dictionary<char, int> glyphs = new Dictionary<char, int>();

    /// <summary>
    /// A static cache from a fitting name to its Fitting, shared and kept alive the same way as
    /// glyphs. A Dictionary holds each key once: Add throws on a duplicate, while the indexer
    /// overwrites it.
    /// </summary>
    private static readonly Dictionary<string, Fitting> fittings = new Dictionary<string, Fitting>();

    /// <summary>
    /// Seven names, Face0 to Face6, where the digit equals the index, so index i yields "Face"
    /// followed by i. The table has seven entries, the same count as CouncilSeals and Professions.
    /// </summary>
    private static readonly string[] FaceFittings = new string[] { "Face0", "Face1", "Face2", "Face3", "Face4", "Face5", "Face6" };

    /// <summary>
    /// Nine entries in all. The entries at indices 1 to 8 are Oil, Bread, Bandage, Flour, Crossbow,
    /// Bolt, Snare and WispSalt, names that also appear as FordItem members in the tables below.
    /// Any index into it must lie from 0 to 8.
    /// </summary>
    private static readonly string[] GearFittings = new string[] { "", "Oil", "Bread", "Bandage", "Flour", "Crossbow", "Bolt", "Snare", "WispSalt" };

    /// <summary>
    /// The folio palette has four opaque tones. FolioPaper is the lightest; FolioRule, FolioRust
    /// and FolioInk follow in falling brightness.
    /// </summary>
    private static readonly Color32 FolioPaper = new Color32(204, 178, 140, 255);

    private static readonly Color32 FolioInk = new Color32(63, 46, 47, 255);

    private static readonly Color32 FolioRust = new Color32(119, 72, 56, 255);

    private static readonly Color32 FolioRule = new Color32(158, 119, 86, 255);

    /// <summary>
    /// Five species names. BirdNames repeats entries 1 to 3 of this table (Robin, Tit, Magpie) in
    /// the same order, so bird index b there matches index b + 1 here: bird 0, Robin, is species 1.
    /// </summary>
    private static readonly string[] NetSpecies = new string[] { "Hare", "Robin", "Tit", "Magpie", "Glowworm" };

    /// <summary>
    /// A jagged array of six rows with three given names in each row. A lookup needs a row from 0
    /// to 5 and a column from 0 to 2. The six rows match the six entries of CouncilAlibis and of
    /// TradeNames.
    /// </summary>
    private static readonly string[][] CouncilNames = new string[][]
    {
        new string[] { "Илья", "Фадей", "Тихон" },
        new string[] { "Лука", "Тимофей", "Емельян" },
        new string[] { "Марта", "Дарья", "Алёна" },
        new string[] { "Савва", "Матвей", "Лавр" },
        new string[] { "Прохор", "Фрол", "Мирон" },
        new string[] { "Глеб", "Кузьма", "Данила" },
    };

    /// <summary>
    /// Six one-line statements, the same count as the rows of CouncilNames. Adding a row to one of
    /// these tables changes that match unless the other gains a row too.
    /// </summary>
    private static readonly string[] CouncilAlibis = new string[]
    {
        "У двора ещё осталось масло.",
        "Печь остыла перед первым звоном.",
        "Повязки у меня в сумке.",
        "Вода у мельницы сегодня поднялась.",
        "На верхней площадке было тихо.",
        "Я вернулся с переправы к сумеркам.",
    };

    /// <summary>
    /// ReplyLabels, ReplyWords and ReplyIcons are three-entry arrays that line up by index: short
    /// label, full sentence and icon name. For example, reply 1 has the howl label, the sentence
    /// about a howl beyond the mill, and the icon Fang. A new reply needs an entry in all three.
    /// </summary>
    private static readonly string[] ReplyLabels = new string[] { "У брода", "Слышал вой", "Нет улик" };

    private static readonly string[] ReplyWords = new string[]
    {
        "Я был у брода. Кто шёл за мной?",
        "За мельницей слышался вой.",
        "Сегодня я никого не заподозрил.",
    };

    private static readonly string[] ReplyIcons = new string[] { "Focus", "Fang", "Hand" };

    /// <summary>
    /// Seven opaque seal colours, one more than the rows of CouncilNames. The count matches
    /// FaceFittings and Professions.
    /// </summary>
    private static readonly Color32[] CouncilSeals = new Color32[]
    {
        new Color32(230, 180, 106, 255),
        new Color32(168, 196, 162, 255),
        new Color32(208, 144, 117, 255),
        new Color32(153, 181, 197, 255),
        new Color32(205, 164, 190, 255),
        new Color32(216, 200, 157, 255),
        new Color32(151, 192, 185, 255),
    };

    /// <summary>
    /// The map position of the council fire. CouncilFrontBay shares nearly the same x (912 against
    /// 914) and sits 67 less in y, at 1057 against 1124.
    /// </summary>
    private static readonly Vector2 councilFireAt = new Vector2(914f, 1124f);

    private static readonly Vector2 CouncilFrontBay = new Vector2(912f, 1057f);

    /// <summary>
    /// The six trade display names, in the order of the constants LampTrade to BridgeTrade: index 0
    /// is the lamplighter and index 5 the carpenter. Workshops, TradePlaces, WorkTitles,
    /// Instructions and the first six entries of Professions keep the same order, so one trade
    /// index gives the same trade in each.
    /// </summary>
    private static readonly string[] TradeNames = new string[] { "Фонарщик", "Пекарь", "Травница", "Мельник", "Звонарь", "Плотник" };

    /// <summary>
    /// Workshop identifiers by trade index. Each is a single word without spaces, unlike the
    /// display strings of TradePlaces, which give the same places in the same order.
    /// </summary>
    private static readonly string[] Workshops = new string[] { "OilHouse", "Bakehouse", "HerbCottage", "Watermill", "Belfry", "Carpentry" };

    private static readonly string[] TradePlaces = new string[]
    {
        "Масляный двор",
        "Пекарня",
        "Дом травницы",
        "Водяная мельница",
        "Звонница",
        "Плотницкий двор",
    };

    /// <summary>
    /// Titles of the six work-bench tasks, in trade order. Each title pairs with the line at the
    /// same index in Instructions, and both arrays hold six entries.
    /// </summary>
    private static readonly string[] WorkTitles = new string[]
    {
        "Мера на фитиль",
        "Печать на каравае",
        "Сбор в ступке",
        "Держать воду",
        "Перезвон дозора",
        "Ласточкин хвост",
    };

    /// <summary>
    /// Six task instructions, in trade order. For example, index 3 is the mill's line: hold the
    /// sluice within the band of the current, or the grinding falls off.
    /// </summary>
    private static readonly string[] Instructions = new string[]
    {
        "Придержи кран и отпусти у латунной метки.",
        "Веди нож от точки по меткам на образце.",
        "Растолки сбор в пропорциях с бирки.",
        "Держи затвор в полосе течения, иначе помол убывает.",
        "Послушай звон и повтори на трёх верёвках.",
        "Сдвигай гребёнку, пока шипы не войдут в гнёзда.",
    };

    /// <summary>
    /// Three herb names; any index into it must lie from 0 to 2.
    /// </summary>
    private static readonly string[] HerbNames = new string[] { "Полынь", "Рябина", "Дягиль" };

    /// <summary>
    /// Seventeen named job sites with map positions, stored as value tuples. The first element is
    /// named title; the second is unnamed, so it is read as Item2. Seventeen is also the number of
    /// distinct JobPlace values named in the order book below.
    /// </summary>
    private static readonly (string title, Vector2)[] VillageJobSites = new (string, Vector2)[]
    {
        ("Масляный двор", new Vector2(659f, 631f)),
        ("Западный масляный двор", new Vector2(343f, 1103f)),
        ("Южный масляный двор", new Vector2(726f, 923f)),
        ("Пекарня у площади", new Vector2(820f, 722f)),
        ("Восточная пекарня", new Vector2(1485f, 691f)),
        ("Лесной дом травницы", new Vector2(352f, 431f)),
        ("Южный дом травницы", new Vector2(1002f, 880f)),
        ("Водяная мельница", new Vector2(1215f, 733f)),
        ("Звонница", new Vector2(964f, 751f)),
        ("Плотницкий двор", new Vector2(850f, 949f)),
        ("Западная мастерская", new Vector2(477f, 565f)),
        ("Восточный амбар", new Vector2(1727f, 487f)),
        ("Лесная часовня", new Vector2(846f, 221f)),
        ("Переправа", new Vector2(1352f, 1054f)),
        ("Северный мост", new Vector2(1234f, 305f)),
        ("Каменный брод", new Vector2(1283f, 1130f)),
        ("Колодец у площади", new Vector2(886f, 799f)),
    };

    /// <summary>
    /// The order book: six groups of eight VillageOrder each, whose contents follow the trade order
    /// of TradeNames (lamps, bread, herbs, mill, bells, carpentry). Each order gives a title, a
    /// number from 4 to 7, a FordItem, and then three or four steps. The steps are built by
    /// CollectJobItem, InspectJobSite, LightJobTorch, DeliverJobItem, SupplyJobItem or RushJobItem
    /// at a JobPlace. Only SupplyJobItem takes an extra FordItem, such as the oil for the mill
    /// axle. The whole book is built once, during static initialisation.
    /// </summary>
    private static readonly VillageOrder[][] VillageJobBook = new VillageOrder[][]
    {
        new VillageOrder[]
        {
            new VillageOrder(
                "Огни над водой",
                5,
                FordItem.Oil,
                CollectJobItem(JobPlace.OilYard, "Возьми смоляной фитиль"),
                LightJobTorch(JobPlace.Ferry, "Зажги огонь для паромщика"),
                DeliverJobItem(JobPlace.Belfry, "Оставь отметку о переправе")),
            new VillageOrder(
                "Свет на дальнем амбаре",
                5,
                FordItem.Resin,
                CollectJobItem(JobPlace.SouthOil, "Возьми кожаный колпак"),
                InspectJobSite(JobPlace.Granary, "Вычисти копоть из фонаря"),
                LightJobTorch(JobPlace.Granary, "Запали вычищенный фонарь")),
            new VillageOrder(
                "Лампа для часовни",
                6,
                FordItem.SilverDust,
                CollectJobItem(JobPlace.WestOil, "Забери восковую обмотку"),
                InspectJobSite(JobPlace.Shrine, "Подгони обмотку под чашу"),
                LightJobTorch(JobPlace.Shrine, "Зажги огонь на тропе")),
            new VillageOrder(
                "Смоляная мерка",
                4,
                FordItem.Resin,
                CollectJobItem(JobPlace.WestCarpentry, "Собери сосновую смолу"),
                InspectJobSite(JobPlace.OilYard, "Сверь густоту смеси"),
                DeliverJobItem(JobPlace.Bakehouse, "Отдай пекарю смолу для печи")),
            new VillageOrder(
                "Фонарь у брода",
                6,
                FordItem.Glass,
                CollectJobItem(JobPlace.HerbHouse, "Возьми сухой дягиль для дыма"),
                LightJobTorch(JobPlace.Ford, "Подай огонь на камнях"),
                DeliverJobItem(JobPlace.Ferry, "Предупреди о мелководье")),
            new VillageOrder(
                "Масло и мука",
                4,
                FordItem.Bread,
                SupplyJobItem(JobPlace.Watermill, FordItem.Oil, "Смажь ось одной склянкой масла"),
                InspectJobSite(JobPlace.Watermill, "Послушай холостой ход"),
                RushJobItem(JobPlace.EastBakehouse, "Доставь пробу тёплого масла")),
            new VillageOrder(
                "Два сторожевых огня",
                7,
                FordItem.Glass,
                CollectJobItem(JobPlace.OilYard, "Возьми сухую лучину"),
                LightJobTorch(JobPlace.NorthBridge, "Освети северный настил"),
                LightJobTorch(JobPlace.Granary, "Освети амбарную тропу"),
                DeliverJobItem(JobPlace.Shrine, "Оставь лучину путникам")),
            new VillageOrder(
                "Стекло перед дождём",
                5,
                FordItem.Copper,
                CollectJobItem(JobPlace.EastBakehouse, "Забери отогретое стекло"),
                InspectJobSite(JobPlace.Ferry, "Проверь стекло по раме"),
                DeliverJobItem(JobPlace.SouthOil, "Верни старую вставку фонарщику")),
        },
        new VillageOrder[]
        {
            new VillageOrder(
                "Хлеб с восточного поля",
                5,
                FordItem.Bread,
                CollectJobItem(JobPlace.Granary, "Возьми мешок с печатью"),
                InspectJobSite(JobPlace.Watermill, "Проверь тонкость помола"),
                DeliverJobItem(JobPlace.Bakehouse, "Выгрузи муку у печи")),
            new VillageOrder(
                "Каравай сторожу",
                5,
                FordItem.Cloth,
                SupplyJobItem(JobPlace.Bakehouse, FordItem.Bread, "Заверни один каравай"),
                DeliverJobItem(JobPlace.NorthBridge, "Оставь свёрток сторожу"),
                DeliverJobItem(JobPlace.Belfry, "Занеси дощечку в учёт")),
            new VillageOrder(
                "Пряная корка",
                5,
                FordItem.Bandage,
                CollectJobItem(JobPlace.HerbClearing, "Собери сушёный дягиль"),
                InspectJobSite(JobPlace.EastBakehouse, "Отмерь пряности у печи"),
                RushJobItem(JobPlace.Ferry, "Доставь тёплый пряный хлеб")),
            new VillageOrder(
                "Пирог для плотников",
                5,
                FordItem.Resin,
                CollectJobItem(JobPlace.SouthOil, "Возьми горшочек постного масла"),
                DeliverJobItem(JobPlace.EastBakehouse, "Смажь форму и забери пирог"),
                RushJobItem(JobPlace.Carpentry, "Доставь горячий пирог")),
            new VillageOrder(
                "Чистая закваска",
                4,
                FordItem.Flour,
                CollectJobItem(JobPlace.Well, "Набери свежую воду"),
                InspectJobSite(JobPlace.Bakehouse, "Сверь густоту закваски"),
                DeliverJobItem(JobPlace.EastBakehouse, "Поделись закваской")),
            new VillageOrder(
                "Амбарная печать",
                6,
                FordItem.Copper,
                CollectJobItem(JobPlace.Belfry, "Возьми учётную дощечку"),
                InspectJobSite(JobPlace.Granary, "Сверь печати мешков"),
                DeliverJobItem(JobPlace.EastBakehouse, "Сдай оттиски пекарю")),
            new VillageOrder(
                "Хлеб на тропе",
                7,
                FordItem.SilverDust,
                SupplyJobItem(JobPlace.EastBakehouse, FordItem.Bread, "Заверни дорожный каравай"),
                DeliverJobItem(JobPlace.Shrine, "Оставь хлеб под навесом"),
                InspectJobSite(JobPlace.Shrine, "Закрой ящик от сырости"),
                DeliverJobItem(JobPlace.HerbClearing, "Сообщи о запасе травнице")),
            new VillageOrder(
                "Жаровня паромщика",
                4,
                FordItem.Oil,
                CollectJobItem(JobPlace.Ferry, "Возьми остывшую жаровню"),
                InspectJobSite(JobPlace.Bakehouse, "Проверь тягу жаровни"),
                DeliverJobItem(JobPlace.Ford, "Оставь жаровню у брода")),
        },
        new VillageOrder[]
        {
            new VillageOrder(
                "Чистая вода для настоя",
                4,
                FordItem.Bandage,
                CollectJobItem(JobPlace.Well, "Набери воды для отвара"),
                InspectJobSite(JobPlace.HerbHouse, "Проверь настой на осадок"),
                RushJobItem(JobPlace.Bakehouse, "Отнеси тёплый настой пекарю")),
            new VillageOrder(
                "Перевязь у брода",
                5,
                FordItem.Cloth,
                SupplyJobItem(JobPlace.HerbHouse, FordItem.Bandage, "Подготовь одну перевязь"),
                DeliverJobItem(JobPlace.Ford, "Оставь перевязь на сухом камне"),
                DeliverJobItem(JobPlace.Ferry, "Сообщи о запасе паромщику")),
            new VillageOrder(
                "Рябина под звон",
                5,
                FordItem.WispSalt,
                CollectJobItem(JobPlace.Shrine, "Сними рябину у часовни"),
                InspectJobSite(JobPlace.HerbClearing, "Отбери целые ягоды"),
                DeliverJobItem(JobPlace.Belfry, "Разложи рябину у звонницы")),
            new VillageOrder(
                "Полынь от мучных жуков",
                6,
                FordItem.Flour,
                CollectJobItem(JobPlace.HerbClearing, "Возьми горькую полынь"),
                InspectJobSite(JobPlace.Granary, "Осмотри сырые мешки"),
                DeliverJobItem(JobPlace.Watermill, "Отдай сбор мельнику")),
            new VillageOrder(
                "Соль для переправы",
                7,
                FordItem.WispSalt,
                SupplyJobItem(JobPlace.HerbHouse, FordItem.WispSalt, "Запечатай щепоть светосоли"),
                InspectJobSite(JobPlace.Ford, "Сверь глубину по камням"),
                DeliverJobItem(JobPlace.Ferry, "Оставь щепоть паромщику")),
            new VillageOrder(
                "Дым для сырого двора",
                5,
                FordItem.Resin,
                CollectJobItem(JobPlace.SouthOil, "Забери смоляную лепёшку"),
                InspectJobSite(JobPlace.HerbHouse, "Сверь состав благовония"),
                LightJobTorch(JobPlace.HerbClearing, "Зажги огонь рядом с навесом")),
            new VillageOrder(
                "Сад у плотника",
                5,
                FordItem.Copper,
                CollectJobItem(JobPlace.WestCarpentry, "Подбери сухой рассадный короб"),
                InspectJobSite(JobPlace.HerbClearing, "Отбери корни для посадки"),
                DeliverJobItem(JobPlace.HerbHouse, "Поставь короб у грядки")),
            new VillageOrder(
                "Три сухих пакета",
                7,
                FordItem.Glass,
                CollectJobItem(JobPlace.HerbClearing, "Раздели аптечный запас"),
                DeliverJobItem(JobPlace.Bakehouse, "Оставь пакет у печи"),
                DeliverJobItem(JobPlace.Ferry, "Оставь пакет у лодки"),
                DeliverJobItem(JobPlace.Granary, "Убери последний пакет на полку")),
        },
        new VillageOrder[]
        {
            new VillageOrder(
                "Сухое зерно",
                5,
                FordItem.Flour,
                InspectJobSite(JobPlace.Granary, "Проверь зерно на сырость"),
                RushJobItem(JobPlace.Watermill, "Доставь пробу до отсыревания"),
                DeliverJobItem(JobPlace.EastBakehouse, "Отнеси пробу муки пекарю")),
            new VillageOrder(
                "Стук оси",
                5,
                FordItem.Copper,
                CollectJobItem(JobPlace.Carpentry, "Забери новый деревянный клин"),
                InspectJobSite(JobPlace.Watermill, "Послушай ось после подгонки"),
                DeliverJobItem(JobPlace.WestCarpentry, "Сдай мерку старой посадки")),
            new VillageOrder(
                "Вода по зарубку",
                6,
                FordItem.Oil,
                CollectJobItem(JobPlace.Watermill, "Возьми мерную рейку"),
                InspectJobSite(JobPlace.NorthBridge, "Сними верхнюю отметку воды"),
                InspectJobSite(JobPlace.Ford, "Сними нижнюю отметку воды"),
                DeliverJobItem(JobPlace.Ferry, "Передай обе отметки паромщику")),
            new VillageOrder(
                "Мука из запаса",
                4,
                FordItem.Bread,
                SupplyJobItem(JobPlace.Watermill, FordItem.Flour, "Отложи один мешок муки"),
                DeliverJobItem(JobPlace.Bakehouse, "Отнеси отложенную муку"),
                DeliverJobItem(JobPlace.Belfry, "Передай дощечку с расходом")),
            new VillageOrder(
                "Масло на подшипник",
                4,
                FordItem.Resin,
                CollectJobItem(JobPlace.OilYard, "Забери горшочек машинного масла"),
                InspectJobSite(JobPlace.Watermill, "Сверь шум смазанной оси"),
                RushJobItem(JobPlace.Ferry, "Доставь остаток масла до загустения")),
            new VillageOrder(
                "Лодка за мешками",
                6,
                FordItem.Cloth,
                CollectJobItem(JobPlace.Ferry, "Забери запасную стропу"),
                InspectJobSite(JobPlace.Granary, "Подгони стропу под мешок"),
                DeliverJobItem(JobPlace.EastBakehouse, "Доставь груз у восточной печи")),
            new VillageOrder(
                "Тихий жернов",
                5,
                FordItem.SilverDust,
                CollectJobItem(JobPlace.Shrine, "Забери каменный пробник"),
                InspectJobSite(JobPlace.Watermill, "Сверь звук жернова с пробником"),
                DeliverJobItem(JobPlace.HerbHouse, "Передай каменную пыль травнице")),
            new VillageOrder(
                "Счёт двух печей",
                7,
                FordItem.Flour,
                CollectJobItem(JobPlace.Bakehouse, "Сними западный заказ"),
                CollectJobItem(JobPlace.EastBakehouse, "Сними восточный заказ"),
                InspectJobSite(JobPlace.Granary, "Сверь запас для обеих печей"),
                DeliverJobItem(JobPlace.Watermill, "Повесь на стену общий счёт")),
        },
        new VillageOrder[]
        {
            new VillageOrder(
                "Испытание эха",
                5,
                FordItem.Copper,
                CollectJobItem(JobPlace.Belfry, "Возьми дощечку для нот"),
                InspectJobSite(JobPlace.Shrine, "Выслушай лесное эхо"),
                RushJobItem(JobPlace.HerbClearing, "Передай время сигнала без задержки")),
            new VillageOrder(
                "Звон при паводке",
                6,
                FordItem.Oil,
                CollectJobItem(JobPlace.Ferry, "Забери отметку паводка"),
                InspectJobSite(JobPlace.Ford, "Проверь, ушла ли вода"),
                DeliverJobItem(JobPlace.Belfry, "Занеси уровень в книгу")),
            new VillageOrder(
                "Тревога на севере",
                6,
                FordItem.WispSalt,
                CollectJobItem(JobPlace.Belfry, "Возьми северный сигнальный клин"),
                LightJobTorch(JobPlace.NorthBridge, "Зажги сигнальную чашу"),
                DeliverJobItem(JobPlace.Granary, "Объясни амбарный условный огонь")),
            new VillageOrder(
                "Ремень колокола",
                5,
                FordItem.Cloth,
                CollectJobItem(JobPlace.WestCarpentry, "Забери крепёж для языка"),
                InspectJobSite(JobPlace.Belfry, "Проверь натяжение крепежа"),
                DeliverJobItem(JobPlace.SouthOil, "Сдай старый крепёж во двор")),
            new VillageOrder(
                "Мягкий вечерний звон",
                4,
                FordItem.Bread,
                CollectJobItem(JobPlace.HerbHouse, "Возьми мягкую набивку"),
                InspectJobSite(JobPlace.Belfry, "Проверь слабый звон"),
                DeliverJobItem(JobPlace.Bakehouse, "Предупреди печь о тихом сигнале")),
            new VillageOrder(
                "Ответ часовни",
                6,
                FordItem.SilverDust,
                SupplyJobItem(JobPlace.Belfry, FordItem.Oil, "Заправь сигнальную лампу"),
                LightJobTorch(JobPlace.Shrine, "Повтори огонь у часовни"),
                DeliverJobItem(JobPlace.NorthBridge, "Осмотри огонь с северного поста")),
            new VillageOrder(
                "Перекличка дворов",
                7,
                FordItem.Glass,
                CollectJobItem(JobPlace.OilYard, "Возьми метку масляного двора"),
                CollectJobItem(JobPlace.EastBakehouse, "Возьми метку восточной печи"),
                CollectJobItem(JobPlace.Carpentry, "Возьми метку плотников"),
                DeliverJobItem(JobPlace.Belfry, "Перенеси три метки в книгу")),
            new VillageOrder(
                "След на меди",
                5,
                FordItem.Copper,
                CollectJobItem(JobPlace.Watermill, "Возьми точильный порошок"),
                InspectJobSite(JobPlace.Belfry, "Осмотри трещину под ободком"),
                DeliverJobItem(JobPlace.WestCarpentry, "Передай оттиск для оправы")),
        },
        new VillageOrder[]
        {
            new VillageOrder(
                "Тихий настил",
                6,
                FordItem.Resin,
                CollectJobItem(JobPlace.Carpentry, "Забери два сухих клина"),
                InspectJobSite(JobPlace.NorthBridge, "Найди скрип у подхода"),
                DeliverJobItem(JobPlace.Belfry, "Назови дозору безопасный подход")),
            new VillageOrder(
                "Ворот колодца",
                4,
                FordItem.Copper,
                CollectJobItem(JobPlace.WestCarpentry, "Возьми берёзовую втулку"),
                InspectJobSite(JobPlace.Well, "Проверь люфт ворота"),
                DeliverJobItem(JobPlace.OilYard, "Отдай старую втулку на смазку")),
            new VillageOrder(
                "Лодочный шпангоут",
                6,
                FordItem.Cloth,
                CollectJobItem(JobPlace.WestCarpentry, "Возьми рейку для лодки"),
                InspectJobSite(JobPlace.Ferry, "Подгони изгиб рейки"),
                DeliverJobItem(JobPlace.Ford, "Отметь место посадки")),
            new VillageOrder(
                "Стойка для мешков",
                5,
                FordItem.Flour,
                CollectJobItem(JobPlace.Granary, "Сними размер амбарной стойки"),
                InspectJobSite(JobPlace.Carpentry, "Сверь стойку по шаблону"),
                RushJobItem(JobPlace.Watermill, "Отнеси распорку до высыхания клея")),
            new VillageOrder(
                "Подставка для печи",
                5,
                FordItem.Bread,
                CollectJobItem(JobPlace.WestOil, "Забери смоляную прокладку"),
                InspectJobSite(JobPlace.EastBakehouse, "Сверь ножки подставки"),
                DeliverJobItem(JobPlace.Bakehouse, "Оставь второй комплект у печи")),
            new VillageOrder(
                "Фонарь с новым крюком",
                5,
                FordItem.Glass,
                CollectJobItem(JobPlace.Carpentry, "Возьми выструганный крюк"),
                SupplyJobItem(JobPlace.OilYard, FordItem.Oil, "Добавь склянку в комплект"),
                LightJobTorch(JobPlace.Ferry, "Испытай подвес над водой")),
            new VillageOrder(
                "Навес над травами",
                6,
                FordItem.Bandage,
                CollectJobItem(JobPlace.HerbClearing, "Сними размеры навеса"),
                InspectJobSite(JobPlace.WestCarpentry, "Подгони рейки по мерке"),
                DeliverJobItem(JobPlace.HerbHouse, "Отнеси комплект к грядке")),
            new VillageOrder(
                "Шаблон двух берегов",
                7,
                FordItem.SilverDust,
                CollectJobItem(JobPlace.NorthBridge, "Сними северную мерку"),
                InspectJobSite(JobPlace.Ford, "Сними мерку каменного брода"),
                InspectJobSite(JobPlace.Ferry, "Сверь глубину у причала"),
                DeliverJobItem(JobPlace.Carpentry, "Перенеси три мерки на шаблон")),
        },
    };

    private static readonly Vector2 WitchStallAt = new Vector2(535f, 349f);

    /// <summary>
    /// Fifteen MarketOrder entries, each for a different item. The second argument is 1 throughout
    /// except for Bolt, which has 3, as it also does in EngineerRecipes. The third argument runs
    /// from 2, for Resin, Cloth, Oil and Bread, up to 18 for AshSeal.
    /// </summary>
    private static readonly MarketOrder[] WitchStock = new MarketOrder[]
    {
        new MarketOrder(FordItem.Resin, 1, 2),
        new MarketOrder(FordItem.Cloth, 1, 2),
        new MarketOrder(FordItem.Copper, 1, 3),
        new MarketOrder(FordItem.Glass, 1, 3),
        new MarketOrder(FordItem.SilverDust, 1, 4),
        new MarketOrder(FordItem.Oil, 1, 2),
        new MarketOrder(FordItem.Bread, 1, 2),
        new MarketOrder(FordItem.Bandage, 1, 3),
        new MarketOrder(FordItem.Bolt, 3, 4),
        new MarketOrder(FordItem.Snare, 1, 5),
        new MarketOrder(FordItem.WispSalt, 1, 7),
        new MarketOrder(FordItem.SunPowder, 1, 10),
        new MarketOrder(FordItem.Crossbow, 1, 12),
        new MarketOrder(FordItem.MirrorCharm, 1, 13),
        new MarketOrder(FordItem.AshSeal, 1, 18),
    };

    /// <summary>
    /// Eight recipes, each a MarketOrder with three numbers followed by one or more Supply entries.
    /// Every output item here also appears in WitchStock. Every supply item (Cloth, Copper, Resin,
    /// SilverDust, Glass, Oil) is one that WitchStock lists with a second argument of 1. For
    /// example, Crossbow takes two Copper and one Resin, and AshSeal takes two SilverDust, one
    /// Resin and one Cloth. The second argument is 2 for Bandage, 3 for Bolt and 1 for the rest.
    /// </summary>
    private static readonly MarketOrder[] EngineerRecipes = new MarketOrder[]
    {
        new MarketOrder(FordItem.Bandage, 2, 1, new Supply(FordItem.Cloth, 1)),
        new MarketOrder(FordItem.Bolt, 3, 1, new Supply(FordItem.Copper, 1)),
        new MarketOrder(FordItem.Snare, 1, 1, new Supply(FordItem.Cloth, 1), new Supply(FordItem.Resin, 1)),
        new MarketOrder(FordItem.WispSalt, 1, 1, new Supply(FordItem.Resin, 1), new Supply(FordItem.SilverDust, 1)),
        new MarketOrder(
            FordItem.SunPowder,
            1,
            2,
            new Supply(FordItem.Glass, 1),
            new Supply(FordItem.Resin, 1),
            new Supply(FordItem.Oil, 1)),
        new MarketOrder(
            FordItem.Crossbow,
            1,
            3,
            new Supply(FordItem.Copper, 2),
            new Supply(FordItem.Resin, 1)),
        new MarketOrder(
            FordItem.MirrorCharm,
            1,
            3,
            new Supply(FordItem.Glass, 1),
            new Supply(FordItem.Copper, 1),
            new Supply(FordItem.SilverDust, 1)),
        new MarketOrder(
            FordItem.AshSeal,
            1,
            3,
            new Supply(FordItem.SilverDust, 2),
            new Supply(FordItem.Resin, 1),
            new Supply(FordItem.Cloth, 1)),
    };

    /// <summary>
    /// Six groups of four map points, as a jagged array, so a point is picked by a group from 0 to
    /// 5 and a slot from 0 to 3. In the fourth group, the first three points share y 748 and stand
    /// 20 apart in x, at 1240, 1260 and 1220.
    /// </summary>
    private static readonly Vector2[][] SalvageSites = new Vector2[][]
    {
        new Vector2[] { new Vector2(409f, 459f), new Vector2(388f, 462f), new Vector2(405f, 480f), new Vector2(369f, 452f) },
        new Vector2[] { new Vector2(639f, 657f), new Vector2(705f, 662f), new Vector2(606f, 651f), new Vector2(722f, 651f) },
        new Vector2[] { new Vector2(901f, 806f), new Vector2(920f, 815f), new Vector2(882f, 820f), new Vector2(911f, 782f) },
        new Vector2[] { new Vector2(1240f, 748f), new Vector2(1260f, 748f), new Vector2(1220f, 748f), new Vector2(1220f, 768f) },
        new Vector2[] { new Vector2(905f, 957f), new Vector2(920f, 982f), new Vector2(926f, 959f), new Vector2(896f, 938f) },
        new Vector2[] { new Vector2(1454f, 1056f), new Vector2(1443f, 1082f), new Vector2(1470f, 1071f), new Vector2(1461f, 1096f) },
    };

    /// <summary>
    /// A static cache from a name to a Sprite, shared by every instance like glyphs. Its entries
    /// persist beyond any single instance.
    /// </summary>
    private static readonly Dictionary<string, Sprite> marketHudInks = new Dictionary<string, Sprite>();

    /// <summary>
    /// Ten names: eight FordItem names (Resin, Cloth, Copper, Glass, SilverDust, SunPowder,
    /// AshSeal, MirrorCharm) plus Trade and Salvage. A HashSet gives constant-time Contains and
    /// holds each name once, so repeating a name in the initialiser adds nothing.
    /// </summary>
    private static readonly HashSet<string> marketHudNames = new HashSet<string>
    {
        "Resin", "Cloth", "Copper", "Glass", "SilverDust", "SunPowder", "AshSeal", "MirrorCharm", "Trade", "Salvage",
    };

    /// <summary>
    /// Five roost names, lined up index for index with RoostPositions. Each position lies a short
    /// way from the VillageJobSites entry for a like place. For example, the roost at (851, 253)
    /// sits 32 units in y from the forest chapel site at (846, 221).
    /// </summary>
    private static readonly string[] RoostNames = new string[]
    {
        "Старая часовня", "Мельница", "Лесная опушка", "Переправа", "Северный мост",
    };

    /// <summary>
    /// Five positions, matching the five entries of RoostNames; adding to one table without the
    /// other breaks that match.
    /// </summary>
    private static readonly Vector2[] RoostPositions = new Vector2[]
    {
        new Vector2(851f, 253f), new Vector2(1168f, 739f), new Vector2(397f, 442f),
        new Vector2(1331f, 1073f), new Vector2(1245f, 331f),
    };

    /// <summary>
    /// Six two-dimensional offsets, all inside the unit circle. The longest, (-0.82, -0.29), has a
    /// length of about 0.87; the shortest, (-0.13, 0.2), about 0.24.
    /// </summary>
    private static readonly Vector2[] BatLensPaths = new Vector2[]
    {
        new Vector2(-0.82f, -0.29f), new Vector2(0.48f, -0.66f), new Vector2(-0.38f, 0.69f),
        new Vector2(0.65f, 0.41f), new Vector2(0.11f, -0.48f), new Vector2(-0.13f, 0.2f),
    };

    /// <summary>
    /// NetIdle, NetWalk and NetRun list clips in the same four facings (north, east, south, west),
    /// so one facing index picks the matching clip in each: index 2 gives IdleSouth, WalkSouth and
    /// RunSouth. This clockwise order differs from CompassNames, which runs north, west, south,
    /// east. At index 1 one table means east and the other west.
    /// </summary>
    private static readonly string[] NetIdle = new string[]
    {
        "IdleNorth", "IdleEast", "IdleSouth", "IdleWest",
    };

    private static readonly string[] NetWalk = new string[]
    {
        "WalkNorth", "WalkEast", "WalkSouth", "WalkWest",
    };

    private static readonly string[] NetRun = new string[]
    {
        "RunNorth", "RunEast", "RunSouth", "RunWest",
    };

    /// <summary>
    /// A radius of 560. It is static readonly rather than const, so it is read from the field at
    /// run time instead of being compiled into each use.
    /// </summary>
    private static readonly float NetSightRadius = 560f;

    /// <summary>
    /// Six patrol routes. Each has four numbers, then 14, 18, 19, 23, 21 and 11 points in turn. In
    /// every route, each point lies inside the rectangle that the four numbers form when read as
    /// left, top, right and bottom. For example, the first route's points span x 300 to 604 and y
    /// 356 to 584, inside 258 to 620 and 300 to 610. Keep new or moved points inside their
    /// rectangle to preserve this.
    /// </summary>
    private static readonly PatrolRoute[] PatrolRoutes = new PatrolRoute[]
    {
        new PatrolRoute(258f, 300f, 620f, 610f, new Vector2[]
        {
            new Vector2(384f, 408f), new Vector2(404f, 400f), new Vector2(480f, 356f), new Vector2(564f, 388f),
            new Vector2(556f, 416f), new Vector2(560f, 484f), new Vector2(592f, 500f), new Vector2(604f, 544f),
            new Vector2(584f, 560f), new Vector2(488f, 584f), new Vector2(452f, 556f), new Vector2(368f, 552f),
            new Vector2(300f, 468f), new Vector2(364f, 428f),
        }),
        new PatrolRoute(743f, 132f, 1162f, 517f, new Vector2[]
        {
            new Vector2(804f, 284f), new Vector2(852f, 328f), new Vector2(956f, 368f), new Vector2(980f, 368f),
            new Vector2(1000f, 476f), new Vector2(1096f, 408f), new Vector2(1136f, 316f), new Vector2(1092f, 228f),
            new Vector2(1080f, 216f), new Vector2(1068f, 224f), new Vector2(956f, 196f), new Vector2(932f, 184f),
            new Vector2(924f, 180f), new Vector2(904f, 180f), new Vector2(872f, 200f), new Vector2(860f, 204f),
            new Vector2(856f, 204f), new Vector2(824f, 220f),
        }),
        new PatrolRoute(660f, 614f, 1198f, 900f, new Vector2[]
        {
            new Vector2(852f, 700f), new Vector2(928f, 688f), new Vector2(932f, 716f), new Vector2(936f, 716f),
            new Vector2(948f, 732f), new Vector2(984f, 748f), new Vector2(960f, 776f), new Vector2(952f, 776f),
            new Vector2(944f, 784f), new Vector2(944f, 792f), new Vector2(944f, 856f), new Vector2(912f, 836f),
            new Vector2(904f, 836f), new Vector2(848f, 816f), new Vector2(848f, 820f), new Vector2(852f, 792f),
            new Vector2(848f, 760f), new Vector2(836f, 748f), new Vector2(852f, 708f),
        }),
        new PatrolRoute(1470f, 325f, 1840f, 718f, new Vector2[]
        {
            new Vector2(1492f, 356f), new Vector2(1596f, 368f), new Vector2(1668f, 428f), new Vector2(1688f, 452f),
            new Vector2(1700f, 456f), new Vector2(1768f, 488f), new Vector2(1772f, 504f), new Vector2(1788f, 524f),
            new Vector2(1788f, 540f), new Vector2(1772f, 560f), new Vector2(1772f, 564f), new Vector2(1768f, 564f),
            new Vector2(1764f, 580f), new Vector2(1764f, 620f), new Vector2(1780f, 636f), new Vector2(1764f, 676f),
            new Vector2(1600f, 692f), new Vector2(1640f, 664f), new Vector2(1640f, 656f), new Vector2(1636f, 648f),
            new Vector2(1600f, 608f), new Vector2(1496f, 528f), new Vector2(1496f, 360f),
        }),
        new PatrolRoute(1360f, 795f, 1750f, 1245f, new Vector2[]
        {
            new Vector2(1528f, 1016f), new Vector2(1540f, 1032f), new Vector2(1612f, 1032f), new Vector2(1632f, 1024f),
            new Vector2(1640f, 1004f), new Vector2(1644f, 1072f), new Vector2(1640f, 1076f), new Vector2(1696f, 1136f),
            new Vector2(1700f, 1200f), new Vector2(1676f, 1232f), new Vector2(1668f, 1236f), new Vector2(1596f, 1236f),
            new Vector2(1564f, 1204f), new Vector2(1556f, 1204f), new Vector2(1552f, 1208f), new Vector2(1464f, 1180f),
            new Vector2(1440f, 1184f), new Vector2(1380f, 1128f), new Vector2(1392f, 1092f), new Vector2(1420f, 1092f),
            new Vector2(1524f, 1016f),
        }),
        new PatrolRoute(220f, 805f, 650f, 1215f, new Vector2[]
        {
            new Vector2(300f, 832f), new Vector2(400f, 852f), new Vector2(492f, 920f), new Vector2(528f, 972f),
            new Vector2(444f, 1020f), new Vector2(368f, 1008f), new Vector2(344f, 1008f), new Vector2(308f, 1012f),
            new Vector2(268f, 1056f), new Vector2(244f, 1000f), new Vector2(248f, 932f),
        }),
    };

    /// <summary>
    /// Sight and aim colours come in pairs: a faint wash (alpha 15 for sight, 25 for aim) and a
    /// stronger thread (alpha 112 and 170). The aim pair is both redder and more opaque than the
    /// sight pair.
    /// </summary>
    private static readonly Color32 SightWash = new Color32(217, 169, 99, 15);

    private static readonly Color32 SightThread = new Color32(235, 197, 129, 112);

    private static readonly Color32 AimWash = new Color32(233, 128, 84, 25);

    private static readonly Color32 AimThread = new Color32(255, 171, 114, 170);

    /// <summary>
    /// The work-bench palette: five opaque tones. WorkRiver (96, 131, 132) is the only one in which
    /// green and blue exceed red.
    /// </summary>
    private static readonly Color32 WorkPlank = new Color32(109, 77, 62, 255);

    private static readonly Color32 WorkHoney = new Color32(183, 132, 80, 255);

    private static readonly Color32 WorkBronze = new Color32(143, 106, 74, 255);

    private static readonly Color32 WorkRiver = new Color32(96, 131, 132, 255);

    private static readonly Color32 WorkCarve = new Color32(65, 49, 52, 255);

    /// <summary>
    /// Six indices, 0, 1, 2, 5, 6 and 7, with 3 and 4 left out. Six is also the number of trades.
    /// </summary>
    private static readonly int[] ToolCells = new int[] { 0, 1, 2, 5, 6, 7 };

    /// <summary>
    /// Shader.PropertyToID turns the property name into an int once, during class initialisation.
    /// The same name yields the same id for the rest of the session, so material calls can pass the
    /// int instead of a string. The shader must declare _FordBend exactly; renaming this field
    /// changes nothing on the shader side.
    /// </summary>
    private static readonly int BendId = Shader.PropertyToID("_FordBend");

    /// <summary>
    /// Seven profession names. The first six follow trade order, from index 0 Lamplighter to 5
    /// Carpenter. Wolf sits at index 6, beyond the range of the trade constants.
    /// </summary>
    private static readonly string[] Professions = new string[] { "Lamplighter", "Baker", "Herbalist", "Miller", "BellKeeper", "Carpenter", "Wolf" };

    /// <summary>
    /// Field names here do not always echo the shader names. This id is for _FordTravellerTex,
    /// SolidViewId is for _FordRelief, and FlipSolidId is for _FordMirror. Search by the quoted
    /// string when tracing a property into a shader.
    /// </summary>
    private static readonly int PoseTextureId = Shader.PropertyToID("_FordTravellerTex");

    private static readonly int PoseAnchorId = Shader.PropertyToID("_FordPoseAnchor");

    private static readonly int PoseRectId = Shader.PropertyToID("_FordPoseRect");

    private static readonly int SourceFrameId = Shader.PropertyToID("_FordSourceFrame");

    private static readonly int SolidViewId = Shader.PropertyToID("_FordRelief");

    private static readonly int FlipSolidId = Shader.PropertyToID("_FordMirror");

    private static readonly int SkyId = Shader.PropertyToID("_FordSky");

    private static readonly int ViewerId = Shader.PropertyToID("_FordViewer");

    /// <summary>
    /// Ids for _FordTorches and _FordTorchCount. WildLightsId and WildCountId further down follow
    /// the same naming pattern: a lights property beside a count property.
    /// </summary>
    private static readonly int TorchLightsId = Shader.PropertyToID("_FordTorches");

    private static readonly int TorchCountId = Shader.PropertyToID("_FordTorchCount");

    /// <summary>
    /// Four points in the order north, west, south, east: a quarter turn counterclockwise per step.
    /// FlatCompassNames turns the same way with eight points, so CompassNames[k] equals
    /// FlatCompassNames[2k] for k from 0 to 3; for example, k = 1 gives З in both.
    /// </summary>
    private static readonly string[] CompassNames = new string[] { "С", "З", "Ю", "В" };

    /// <summary>
    /// The same eight abbreviations as WindNames, but in the reverse rotation: FlatCompassNames[k]
    /// equals WindNames[(8 − k) mod 8]. So k = 1 gives СЗ, which WindNames holds at index 7.
    /// </summary>
    private static readonly string[] FlatCompassNames = new string[] { "С", "СЗ", "З", "ЮЗ", "Ю", "ЮВ", "В", "СВ" };

    /// <summary>
    /// Ids for _FordViewAxes, _FordAir and _FordStrike, cached once in the same way as BendId.
    /// </summary>
    private static readonly int ViewAxesId = Shader.PropertyToID("_FordViewAxes");

    private static readonly int AirId = Shader.PropertyToID("_FordAir");

    private static readonly int StrikeId = Shader.PropertyToID("_FordStrike");

    /// <summary>
    /// Three bird names, identical to entries 1 to 3 of NetSpecies and in the same order.
    /// </summary>
    private static readonly string[] BirdNames = new string[] { "Robin", "Tit", "Magpie" };

    /// <summary>
    /// Eight grid offsets. The four straight neighbours come first (left, right, up, down, with up
    /// as (0, 1)), then the four diagonals. The first four give the four-way neighbourhood and all
    /// eight the eight-way one; for example, adding (1, 1) to cell (3, 4) gives (4, 5).
    /// </summary>
    private static readonly Vector2Int[] TrailSteps = new Vector2Int[]
    {
        Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down,
        new Vector2Int(-1, -1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(1, 1),
    };

    /// <summary>
    /// Ids for _FordWildLights and _FordWildCount, cached once like the torch pair above.
    /// </summary>
    private static readonly int WildLightsId = Shader.PropertyToID("_FordWildLights");

    private static readonly int WildCountId = Shader.PropertyToID("_FordWildCount");
}
}
