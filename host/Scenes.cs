// The host's part of the engine: it builds the game's two scenes in code from the game's own classes,
// filling their serialized fields as the engine's scene files would. Missing art is blank: plain white sprites.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Add and Set helpers fill private serialized fields by their string names, so a field renamed
/// in a game class has to be renamed here as well; the compiler will not catch a mismatch.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// The shop sits at x = 30 and the workshop at x = 0; the main camera, the shop virtual camera
    /// and the jewelry display all use this value.
    /// </summary>
    public const float ShopX = 30f;
    public const int StoneCount = 3;
    /// <summary>
    /// Stones go at (i - 1) * 4, which gives x = -4, 0 and 4, centred on the workshop.
    /// </summary>
    public const float StoneSpacing = 4f;

    /// <summary>
    /// The names given here are the ones LoadScene is called with.
    /// </summary>
    public static void Register()
    {
        StandIn.RegisterScene("StartScene", BuildStartScene);
        StandIn.RegisterScene("SampleScene", BuildSampleScene);
    }

    // ---- StartScene ----

    public static void BuildStartScene()
    {
        Camera("Main Camera", 0f);
        var controller = Add<StartSceneController>(new GameObject("StartSceneController"));
        var canvas = new GameObject("Canvas", typeof(Canvas));
        // The click delegate is bound to this controller instance, so it must exist before the
        // button is made.
        Button("Start", canvas.transform, controller.OnStartClicked);
    }

    // ---- SampleScene ----

    public static void BuildSampleScene()
    {
        // In this scene the main camera starts over the shop, not the workshop.
        Camera("Main Camera", ShopX);
        var config = BuildJadeConfig();
        var canvasGo = new GameObject("Canvas", typeof(Canvas));
        var canvas = canvasGo.transform;

        // 镜头与场景组：0 = 工坊，1 = 商店
        var workVcam = VirtualCamera("WorkVcam", 0f);
        // VirtualCamera leaves both cameras inactive; activating them is left to the switcher.
        var shopVcam = VirtualCamera("ShopVcam", ShopX);
        var workPanel = Child("WorkPanel", canvas);
        var shopPanel = Child("ShopPanel", canvas);
        // Each entry pairs a virtual camera with its UI panel, and the array order sets the group
        // indices.
        var switcher = Add<SceneGroupCameraSwitcher>(new GameObject("SceneGroupCameraSwitcher"),
            ("_entries", new[]
            {
                new SceneGroupEntry { vcam = workVcam, uiPanel = workPanel },
                new SceneGroupEntry { vcam = shopVcam, uiPanel = shopPanel },
            }));

        // The UI component is added before its buttons so that OnCompleteClicked can be bound to
        // this instance; Set then fills the fields that refer to those buttons.
        var shopUI = Add<ShopSceneUI>(shopPanel);
        var visitPanel = Child("CustomerVisitPanel", shopPanel.transform);
        Set(shopUI,
            ("_completeButton", Button("Complete", shopPanel.transform, shopUI.OnCompleteClicked)),
            ("_switchWorkButton", Button("SwitchWork", shopPanel.transform, switcher.SwitchToWork)),
            ("_customerVisitPanel", visitPanel),
            ("_customerVisitText", Text("CustomerVisitText", visitPanel.transform, "")));

        // Built the same way as the shop UI: component first, then buttons bound to it, then its
        // fields.
        var workUI = Add<WorkSceneUI>(workPanel);
        var reminder = Add<Image>(Child("CustomerReminder", workPanel.transform));
        Set(workUI,
            ("_endTodayButton", Button("EndToday", workPanel.transform, workUI.OnEndTodayClicked)),
            ("_switchShopButton", Button("SwitchShop", workPanel.transform, switcher.SwitchToShop)),
            ("_customerReminderImage", reminder),
            ("_coinText", Text("WorkCoinText", workPanel.transform, "")));

        // The shared texts sit directly under the canvas, outside both panels, so they stay
        // visible in either group.
        Add<SharedUI>(Child("SharedUI", canvas),
            ("_valuesText", Text("CoinsText", canvas, "")),
            ("_dateText", Text("DayText", canvas, "")),
            ("_goalText", Text("RentText", canvas, "")),
            ("_dueDateText", Text("DueDateText", canvas, "")));

        // 管理器
        var stonePrefabs = new List<JadeiteRough>();
        // There is one jewelry prefab per JewelryType value, two shape prefabs, two hand sprites
        // and two day targets (day 2 with 300, day 4 with 5000).
        Add<ConfigManager>(new GameObject("ConfigManager"),
            ("_jadeConfig", config),
            ("_jewelryPrefabs", JewelryPrefabs()),
            ("_shapePrefabs", new[] { ShapePrefab("Shape1", JadeJewelry.JewelryType.平安扣), ShapePrefab("Shape2", JadeJewelry.JewelryType.圆镯) }),
            ("_handSprites", new[] { BlankSprite("Hand1", 8, 8), BlankSprite("Hand2", 8, 8) }),
            ("_dayTargets", new[]
            {
                new DayTargetItem { day = 2, targetCoins = 300 },
                new DayTargetItem { day = 4, targetCoins = 5000 },
            }));
        // These managers only need their components; none of their fields are set.
        new GameObject("DataManager", typeof(DataManager));
        new GameObject("SaveManager", typeof(SaveManager));
        // The brush cursor needs a RectTransform for UIManager and starts hidden.
        var cursor = Child("BrushCursor", canvas);
        var cursorRect = cursor.AddComponent<RectTransform>();
        Add<Image>(cursor);
        cursor.SetActive(false);
        Add<UIManager>(new GameObject("UIManager"), ("_brushCursorUI", cursorRect));
        // Dialog instances are created under this container.
        var container = Child("DialogContainer", canvas).AddComponent<RectTransform>();
        // The dialog prefabs are listed with the popup first and the tutorial second.
        Add<DialogManager>(new GameObject("DialogManager"),
            ("_dialogPrefabs", new DialogBaseUI[] { PopupPrefab(), TutorialPrefab() }),
            ("_dialogContainer", container));
        // The same FocusController is passed to GameManager below.
        var focus = Add<FocusController>(new GameObject("FocusController"));
        new GameObject("BidManager", typeof(BidManager));
        new GameObject("DragSystem", typeof(DragSystem));
        new GameObject("CustomerVisitManager", typeof(CustomerVisitManager));
        var display = new GameObject("JewelryDisplay");
        // The display sits at the shop's x, one unit below centre.
        display.transform.position = new Vector3(ShopX, -1f, 0f);
        Add<JewelryDisplayGenerator>(display);
        // GameManager receives the switcher, the focus controller, the canvas and both ending
        // prefabs.
        Add<GameManager>(new GameObject("GameManager"),
            ("_cameraSwitcher", switcher),
            ("_focusController", focus),
            ("_canvas", canvasGo.GetComponent<Canvas>()),
            ("_goodEndingPrefab", EndingPrefab("GoodEnding", "还清了全部欠款")),
            ("_badEndingPrefab", EndingPrefab("BadEnding", "钱不够还租金")));

        // 工坊里的三块原石
        var stones = new GameObject("Stones").transform;
        // A single brush texture and a single pair of float-text prefabs are shared by all the
        // stones.
        var brush = BrushTextureGenerator.Generate(BrushTextureGenerator.BrushShape.SoftCircle);
        var rise = FloatTextPrefab("RiseText", "涨");
        var fall = FloatTextPrefab("FallText", "跌");
        // This makes Stone1 to Stone3 at x = -4, 0 and 4, with seeds 11, 22 and 33.
        for (int i = 0; i < StoneCount; i++)
            Stone($"Stone{i + 1}", stones, (i - 1) * StoneSpacing, config, 11 * (i + 1), brush, rise, fall);
    }

    /// <summary>
    /// Stone builds the child parts first, then the JadeiteRough that refers to them, then the
    /// shell reveal and analyzer, which in turn refer to the rough.
    /// </summary>
    static void Stone(string name, Transform parent, float x, JadeiteRoughConfig config, int seed, Texture2D brush, GameObject rise, GameObject fall)
    {
        var go = Child(name, parent);
        go.transform.position = new Vector3(x, 0f, 0f);
        var mask = Add<SpriteMask>(Child("Mask", go.transform));
        // At 50 pixels per unit, 100 px makes the mask 2 units wide, matching the collider square;
        // the 120 px background is 2.4 units wide.
        mask.sprite = BlankSprite("StoneMask", 100, 100, 50f);
        var background = Add<SpriteRenderer>(Child("Background", go.transform));
        background.sprite = BlankSprite("StoneBackground", 120, 120, 50f);
        var tag = PriceTagOn(go.transform);
        var indicator = Add<SpriteRenderer>(Child("ProcessingIndicator", go.transform));
        indicator.sprite = BlankSprite("Processing", 16, 16);
        // The processing indicator starts hidden.
        indicator.gameObject.SetActive(false);

        var shellGo = Child("Shell", go.transform);
        shellGo.AddComponent<SpriteRenderer>().sprite = BlankSprite("StoneShell", 100, 100, 50f);
        var collider = Add<PolygonCollider2D>(shellGo);
        // The collider is a 2 × 2 unit square centred on the shell, the same size as its 100 px
        // sprite at 50 pixels per unit.
        collider.points = new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) };

        var placement = new JadeiteRough.PlacementConfig
        {
            spriteMask = mask,
            shellCollider = collider,
            backgroundTransform = background.transform,
            seed = seed,
        };
        // The placement data carries the seed, so each stone keeps its own seeded layout.
        var rough = Add<JadeiteRough>(go, ("_config", config), ("_placement", placement), ("_priceTag", tag), ("_processingIndicator", indicator));
        go.AddComponent<Draggable>();
        go.AddComponent<Animator>();
        var shell = Add<ShellScratchReveal>(shellGo, ("_jadeiteRough", rough), ("_riseTextPrefab", rise), ("_fallTextPrefab", fall));
        // brushTexture is a public field, so it is assigned directly instead of through Set.
        shell.brushTexture = brush;
        Add<JadeWindowAnalyzer>(go, ("_jadeiteRough", rough), ("_shell", shell));
    }

    // ---- 翡翠配置与预制体 ----

    static JadeiteRoughConfig BuildJadeConfig()
    {
        // Each seed-water subtype gets one layer prefab, the colour band group gets one and the
        // crack group two, each group with its own material.
        var config = ScriptableObject.CreateInstance<JadeiteRoughConfig>();
        config.seedWaterGroup.subTypes = new[]
        {
            SeedWater("Bo", JadeZhongShui.Bo),
            SeedWater("Nuo", JadeZhongShui.Nuo),
            SeedWater("Dou", JadeZhongShui.Dou),
        };
        // The literal 0 converts to either enum, so layers other than seed water keep the first
        // value of both zhongShui and crack size.
        config.colorBandGroup.prefabs = new[] { Entry(LayerPrefab("ColorBand1", JadeLayoutType.ColorBand, 0, 0)) };
        config.colorBandGroup.material = new Material { name = "ColorBandMaterial" };
        config.crackGroup.prefabs = new[]
        {
            Entry(LayerPrefab("CrackSmall", JadeLayoutType.Crack, 0, CrackSize.SmallCrack)),
            Entry(LayerPrefab("CrackBig", JadeLayoutType.Crack, 0, CrackSize.BigCrack)),
        };
        config.crackGroup.material = new Material { name = "CrackMaterial" };
        return config;
    }

    /// <summary>
    /// The layer prefab is named "SeedWater" plus the subtype name, and its material gets the same
    /// name with "Material" added.
    /// </summary>
    static SeedWaterSubType SeedWater(string name, JadeZhongShui zhongShui) => new SeedWaterSubType
    {
        typeName = name,
        prefabs = new[] { Entry(LayerPrefab("SeedWater" + name, JadeLayoutType.SeedWater, zhongShui, 0)) },
        material = new Material { name = "SeedWater" + name + "Material" },
    };

    /// <summary>
    /// Only the prefab is set; every other field of the entry keeps its default.
    /// </summary>
    static WeightedSpriteEntry Entry(GameObject prefab) => new WeightedSpriteEntry { prefab = prefab };

    /// <summary>
    /// The layer sprite is 40 px at 100 pixels per unit, 0.4 units wide.
    /// </summary>
    static GameObject LayerPrefab(string name, JadeLayoutType type, JadeZhongShui zhongShui, CrackSize crack)
    {
        var prefab = StandIn.CreatePrefab(name);
        prefab.AddComponent<SpriteRenderer>().sprite = BlankSprite(name, 40, 40);
        var points = new List<JadeLayout.ValuePoint>();
        // The five value points sit at x = -0.3, -0.15, 0, 0.15 and 0.3 and at y = 0 to 0.2 in
        // steps of 0.05, each with value 1 and radius 0.05.
        for (int i = 0; i < 5; i++)
            points.Add(new JadeLayout.ValuePoint { localPosition = new Vector2(-0.3f + 0.15f * i, 0.05f * i), value = 1f, radius = 0.05f });
        Add<JadeLayout>(prefab, ("_valuePoints", points.ToArray()), ("_layoutType", type), ("_zhongShui", zhongShui), ("_crackSize", crack));
        // Only crack layers get a ShellCrack.
        if (type == JadeLayoutType.Crack) prefab.AddComponent<ShellCrack>();
        return prefab;
    }

    /// <summary>
    /// One prefab is made for each value of JewelryType, in the order Enum.GetValues returns them.
    /// </summary>
    static JadeJewelry[] JewelryPrefabs()
    {
        var result = new List<JadeJewelry>();
        foreach (JadeJewelry.JewelryType type in Enum.GetValues(typeof(JadeJewelry.JewelryType)))
        {
            var prefab = StandIn.CreatePrefab("Jewelry_" + type);
            result.Add(JewelryOn(prefab, type));
        }
        return result.ToArray();
    }

    /// <summary>
    /// The jewelry name is the enum name, and its price tag and outline are children of the same
    /// object.
    /// </summary>
    static JadeJewelry JewelryOn(GameObject go, JadeJewelry.JewelryType type)
    {
        var outline = Add<SpriteRenderer>(Child("Outline", go.transform));
        outline.sprite = BlankSprite("JewelryOutline", 32, 32);
        var tag = PriceTagOn(go.transform);
        return Add<JadeJewelry>(go,
            ("_jewelryType", type), ("_jewelryName", type.ToString()), ("_priceTag", tag),
            ("_outlineRenderer", outline), ("_highlightMaterial", new Material { name = "Outline_JadeJewelry_1" }));
    }

    /// <summary>
    /// BakeSampledPoints runs last, after the collider and the jewelry are in place.
    /// </summary>
    static JadeShape ShapePrefab(string name, JadeJewelry.JewelryType type)
    {
        var prefab = StandIn.CreatePrefab(name);
        prefab.AddComponent<SpriteRenderer>().sprite = BlankSprite(name + "_3", 40, 40);
        var collider = Add<PolygonCollider2D>(prefab);
        // The collider is a 0.4 × 0.4 unit square, the size of the 40 px sprite at 100 pixels per
        // unit.
        collider.points = new[] { new Vector2(-0.2f, -0.2f), new Vector2(0.2f, -0.2f), new Vector2(0.2f, 0.2f), new Vector2(-0.2f, 0.2f) };
        var shape = Add<JadeShape>(prefab, ("_shapeCollider", collider));
        shape.JadeJewelry = JewelryOn(Child("JadeJewelry", prefab.transform), type);
        shape.BakeSampledPoints();
        return shape;
    }

    static PopupDialog PopupPrefab()
    {
        var prefab = StandIn.CreatePrefab("PopupDialog");
        prefab.AddComponent<RectTransform>();
        var hand = Add<Image>(Child("Hand", prefab.transform));
        // Confirm and Cancel get no listeners here, because Button skips a null action.
        return Add<PopupDialog>(prefab,
            ("_contentText", Text("Content", prefab.transform, "")),
            ("_confirmButton", Button("Confirm", prefab.transform, null)),
            ("_cancelButton", Button("Cancel", prefab.transform, null)),
            ("_handImage", hand));
    }

    static TutorialDialog TutorialPrefab()
    {
        var prefab = StandIn.CreatePrefab("TutorialDialog");
        prefab.AddComponent<RectTransform>();
        Text("Content", prefab.transform, "欢迎来到翡翠店：买原石，擦开石壳，卖出首饰，按时交租。");
        // The dialog component has to exist before the Close button so that the button can bind to
        // it.
        var dialog = Add<TutorialDialog>(prefab);
        Button("Close", prefab.transform, dialog.Close);
        return dialog;
    }

    /// <summary>
    /// An ending prefab holds only its text.
    /// </summary>
    static GameObject EndingPrefab(string name, string text)
    {
        var prefab = StandIn.CreatePrefab(name);
        Text("EndingText", prefab.transform, text);
        return prefab;
    }

    /// <summary>
    /// A float-text prefab is a world-space TextMeshPro with a FloatText3D on the same object.
    /// </summary>
    static GameObject FloatTextPrefab(string name, string text)
    {
        var prefab = StandIn.CreatePrefab(name);
        prefab.AddComponent<TextMeshPro>().text = text;
        prefab.AddComponent<FloatText3D>();
        return prefab;
    }

    // ---- 构建小工具 ----

    static void Camera(string name, float x)
    {
        var go = new GameObject(name, typeof(Camera));
        // A z of -10 keeps the camera in front of the sprites, which sit at z = 0.
        go.transform.position = new Vector3(x, 0f, -10f);
    }

    static Cinemachine.CinemachineVirtualCamera VirtualCamera(string name, float x)
    {
        var go = new GameObject(name);
        // The object is deactivated before the component is added.
        go.SetActive(false);
        go.transform.position = new Vector3(x, 0f, -10f);
        return go.AddComponent<Cinemachine.CinemachineVirtualCamera>();
    }

    static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        // With worldPositionStays false, the child keeps its default local transform under the
        // parent.
        go.transform.SetParent(parent, false);
        return go;
    }

    static T Add<T>(GameObject go, params (string field, object value)[] fields) where T : Component
    {
        // An existing component of the type is reused, so calling Add on an object that already
        // has one never adds a second.
        var c = go.GetComponent<T>() ?? go.AddComponent<T>();
        Set(c, fields);
        return c;
    }

    static void Set(object target, params (string field, object value)[] fields)
    {
        // Fields are assigned in the order given.
        foreach (var (field, value) in fields) StandIn.SetField(target, field, value);
    }

    static PriceTag PriceTagOn(Transform parent)
    {
        var go = Child("PriceTag", parent);
        // The price text is a 3D TextMeshPro because the tag sits in world space on a stone or a
        // piece of jewelry.
        return Add<PriceTag>(go, ("_priceText", Text3D("PriceText", go.transform, "")));
    }

    /// <summary>A button wired as in a scene file: the method's target is kept, so a copied prefab calls its own copy.</summary>
    static Button Button(string name, Transform parent, UnityEngine.Events.UnityAction onClick)
    {
        var button = Child(name, parent).AddComponent<Button>();
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }

    static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        var t = Child(name, parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static TextMeshPro Text3D(string name, Transform parent, string text)
    {
        var t = Child(name, parent).AddComponent<TextMeshPro>();
        t.text = text;
        return t;
    }

    /// <summary>A readable sprite of plain white pixels.</summary>
    public static Sprite BlankSprite(string name, int width, int height, float pixelsPerUnit = 100f)
    {
        // Pixels are filled white and uploaded with Apply; the sprite is pivoted at its centre and
        // measures width / pixelsPerUnit units, so 100 px at 50 pixels per unit is 2 units.
        var tex = new Texture2D(width, height);
        var pixels = new Color[width * height];
        Array.Fill(pixels, Color.white);
        tex.SetPixels(pixels);
        tex.Apply();
        var sprite = Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        sprite.name = name;
        return sprite;
    }
}
