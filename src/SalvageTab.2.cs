using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanlaNia.PovSkills{

// "Salvage / Disenchant tab": PoV Skills' extra crafting button shown as a page of SeneaL's
// crafting window. On a crafting station with a craft tab it lists what can be salvaged; at the
// rune carver table the tab becomes "Disenchant". The list, the returns and the work itself
// come from PoV Skills; the words, the recovery chance on the gain chips and the sigil warning
// come from here.
internal sealed class SalvageTab:Recycler{
  const string Part="Salvage / Disenchant tab";

  // Salvage surface.
  static Func<ItemDrop.ItemData,bool> _allowed;
  static Func<ItemDrop.ItemData,Recipe> _recipeOf;
  static Func<ItemDrop.ItemData,Recipe> _listRecipe;
  static Func<Player,Recipe,bool> _atStation;
  static Func<Player,ItemDrop.ItemData,bool> _inUse;
  static Func<Player,ItemDrop.ItemData,bool> _disenchant;
  static Func<ItemDrop.ItemData,Recipe,List<(ItemDrop prefab, int amount, int chancePerAmount)>> _returns;
  static Func<Player,Inventory,ItemDrop.ItemData,bool> _salvage;
  static AccessTools.FieldRef<Button> _povTab;                  // the button PoV Skills made
  static AccessTools.FieldRef<CraftView,string> _lang;          // the view's language guard
  static AccessTools.FieldRef<bool> _salvaging;                 // PoV Skills' salvage mode
  static AccessTools.FieldRef<CraftView,Button[]> _fbtn;
  static AccessTools.FieldRef<CraftView,bool> _foreign;

  // Our page's view and whether the current station is the rune carver table.
  internal static CraftView PageView;
  static bool _rune;

  // The sigil sockets lost with a piece (shown in the warning).
  static int _sigils;

  // The chips line: what each item's work returns, with PoV Skills' recovery chance.
  static ItemDrop.ItemData _gainsFor;
  static AccessTools.FieldRef<ReqChip,TextMeshProUGUI> _chipCount;
  static AccessTools.FieldRef<ReqChip,float> _chipTextX;
  static Action<ReqChip,float> _chipLayout;               // SeneaL's own layout call

  static ItemDrop.ItemData _pending;                      // the item being disenchanted (rune only)
  static Func<InventoryGui,Player,float,float,float> _stepFor; // the cast over this frame's time

  // The whole part's switch: once something has gone wrong the tab is handed back.
  static bool _broken=true;
  static readonly Dictionary<string,KeyValuePair<int,float>> Chance=new Dictionary<string,KeyValuePair<int,float>>();
  static readonly List<KeyValuePair<ItemDrop,int>> GainsCache=new List<KeyValuePair<ItemDrop,int>>();
  internal static readonly SalvageTab Self=new SalvageTab();

  // Run when this part breaks: drops a pending disenchant and its timer, gives the page back to
  // the game while salvaging, and refreshes the window on the next frame.
  static readonly Action StopPending=()=>{
    var window=InventoryGui.instance;
    if(_pending!=null){
      _pending=null;
      // The timer is reset only while a cast is running.
      if(window&&CraftState.CraftTimer(window)>=0f)CraftState.CraftTimer(window)=-1f;
    }
    if(PageView!=null&&_salvaging())_foreign(PageView)=true;
    if(window)window.StartCoroutine(GiveBack());
  };

  // Refreshes the crafting window on the next frame, if it is still open.
  static IEnumerator GiveBack(){
    // Waits one frame so the refresh runs outside the failing call.
    yield return null;
    try{if(InventoryGui.IsVisible())Refresh();}
    catch(Exception ex){Plugin.Log.LogWarning("Salvage / Disenchant tab: putting things back failed: "+ex.Message);}
  }

  // Our page stands in for PoV Skills' button, so hide that one while SeneaL's crafting window
  // is active.
  static readonly Action HidePovTab=()=>{if(!Mine||!Prefs.Craft.Active)return;
    var button=_povTab();if(button&&button.gameObject.activeSelf)button.gameObject.SetActive(false);};

  // ------------------------------------------------------------------ setup

  // Returns null when the page is in place, or this part's reason it is not.
  internal static string Patch(Harmony harmony){
    Reflect.Begin();
    _allowed=Reflect.Call<Func<ItemDrop.ItemData,bool>>(typeof(CraftSalvage),"Allowed");
    _recipeOf=Reflect.Call<Func<ItemDrop.ItemData,Recipe>>(typeof(CraftSalvage),"RecipeOf");
    _listRecipe=Reflect.Call<Func<ItemDrop.ItemData,Recipe>>(typeof(CraftSalvage),"ListRecipe");
    _atStation=Reflect.Call<Func<Player,Recipe,bool>>(typeof(CraftSalvage),"AtStation");
    _inUse=Reflect.Call<Func<Player,ItemDrop.ItemData,bool>>(typeof(CraftSalvage),"InUse");
    _disenchant=Reflect.Call<Func<Player,ItemDrop.ItemData,bool>>(typeof(CraftSalvage),"Disenchant");
    _returns=Reflect.Call<Func<ItemDrop.ItemData,Recipe,List<(ItemDrop,int,int)>>>(typeof(CraftSalvage),"Returns");
    _salvage=Reflect.Call<Func<Player,Inventory,ItemDrop.ItemData,bool>>(typeof(CraftSalvage),"Salvage");
    _stepFor=Reflect.Call<Func<InventoryGui,Player,float,float,float>>(typeof(CraftSalvage),"StepFor");
    _povTab=Reflect.Static<Button>(typeof(CraftSalvage),"tab");
    _lang=Reflect.Field<CraftView,string>("_lang");

    var tab=Reflect.Method(typeof(Loc),"T",new[]{typeof(string)});
    var needs=Reflect.Method(typeof(RecycleView),"Needs");
    var panel=Reflect.Method(typeof(InventoryGui),"UpdateCraftingPanel");
    var work=Reflect.Method(typeof(InventoryGui),"UpdateRecipe");
    var craft=Reflect.Method(typeof(InventoryGui),"DoCrafting");
    _salvaging=Reflect.Static<bool>(typeof(CraftSalvage),"salvaging");

    _fbtn=Reflect.Field<CraftView,Button[]>("_fbtn");
    _foreign=Reflect.Field<CraftView,bool>("_foreign");

    // Any required member missing stops setup here, before anything is patched, and _broken stays
    // true.
    if(Reflect.Missing!=null)return Reflect.Missing;

    // Hooked before the window is added so that Step already tracks the station when the page is
    // first made.
    string why=CraftHost.BeforeTick(harmony,TickStep);
    if(why!=null)return why;

    why=CraftHost.Add(harmony,new CraftHost.Window{
      Name=Part,Id="povsalv",Keep=CraftHost.TabKeeps,Sized=false,
      Wanted=v=>TabIndex(v)>=0&&_salvaging(),
      Make=(v,c)=>new SalvagePage(v,c),
      Tab=TabIndex,Leave=LeavePage,Broke=HandBack,
      KeyHints=h=>{h.Add(Word("RecycleBtn"),"Alt",Loc.RMB);}
    });
    if(why!=null)return why;

    harmony.Patch(tab,postfix:new HarmonyMethod(typeof(SalvageTab),"TextPostfix"));
    harmony.Patch(needs,postfix:new HarmonyMethod(typeof(SalvageTab),"NeedsPostfix"));
    // Runs after the other postfixes on the panel update, so the hide comes after anything that
    // shows PoV Skills' button again.
    harmony.Patch(panel,postfix:new HarmonyMethod(typeof(SalvageTab),"PanelPostfix"){priority=Priority.Last});
    harmony.Patch(work,prefix:new HarmonyMethod(typeof(SalvageTab),"RecipePrefix"){priority=Priority.Last});
    // Runs ahead of other prefixes so that a finished disenchant replaces the game's crafting
    // before they see it.
    harmony.Patch(craft,prefix:new HarmonyMethod(typeof(SalvageTab),"CraftPrefix"){priority=Priority.VeryHigh});

    // These lookups are optional. Without any one of them only the recovery chance text is lost,
    // and the rest of the tab still works.
    _chipCount=Reflect.Field<ReqChip,TextMeshProUGUI>("_count",false);
    _chipTextX=Reflect.Field<ReqChip,float>("_textX",false);
    _chipLayout=Reflect.Call<Action<ReqChip,float>>(typeof(ReqChip),"Layout",new[]{typeof(float)},false);
    var gain=Reflect.Method(typeof(ReqChip),"Gain",null,false);
    if(_chipCount!=null&&_chipTextX!=null&&_chipLayout!=null&&gain!=null)harmony.Patch(gain,postfix:new HarmonyMethod(typeof(SalvageTab),"GainPostfix"));
    else Plugin.Log.LogWarning("Salvage tab: SeneaL's chip has changed, the recovery chance is not shown.");

    // Another provider already registered keeps its place, and Mine then stays false.
    if(Recycling.Provider==null)Recycling.Register(Self);

    _broken=false;return null;
  }

  // The tab index of PoV Skills' button in the view's tab row (5 plus its place there), or -1
  // when the button is not there.
  internal static int TabIndex(CraftView view){
    if(_broken)return -1;
    var button=_povTab();if(!button)return -1;
    var own=_fbtn(view);
    // The first button in the row gives 5, the third gives 7.
    for(int i=0;i<own.Length;i++)if(own[i]==button)return 5+i;
    return -1;
  }

  // Leaving the page ends PoV Skills' salvage mode and frees its button again.
  static void LeavePage(CraftView view){
    if(TabIndex(view)<0||!_salvaging())return;
    _salvaging()=false;
    _povTab().interactable=true;
  }
  // A broken page while salvaging is handed to the game.
  static void HandBack(CraftView view){if(_salvaging())_foreign(view)=true;}

  // ------------------------------------------------------------------ lists

  // On while the current station has a craft tab.
  public override bool On{get{
    if(_broken)return false;
    var p=Player.m_localPlayer;var c=p?p.GetCurrentCraftingStation():null;
    return c&&c.m_hasCraftTab;
  }}

  public override void List(Player player,List<Recipe> recipes,List<ItemDrop.ItemData> items,List<bool> can,Dictionary<ItemDrop.ItemData,string> why){
    _gainsFor=null;
    Chance.Clear();
    Plugin.Guard(ref _broken,Part,()=>{
      foreach(var item in player.GetInventory().GetAllItems()){
        // Worn or hotbar items never appear, whatever the station.
        if(_inUse(player,item))continue;
        Recipe recipe;
        if(_rune)recipe=Disenchant.Can(item)?_listRecipe(item):null;
        else {
          recipe=_allowed(item)?_recipeOf(item):null;
          // A salvageable item made at another station is left out here.
          if(recipe&&!_atStation(player,recipe))recipe=null;
        }
        if(!recipe)continue;
        recipes.Add(recipe);items.Add(item);can.Add(true);
      }
    },StopPending);
  }

  // Its returns, cached per item: for the rune, the disenchant's own returns plus the dust;
  // otherwise PoV Skills' salvage returns, noting each entry's recovery chance.
  public override void Gains(ItemDrop.ItemData item,Recipe recipe,List<KeyValuePair<ItemDrop,int>> into){
    // The cache is keyed by item reference. Chance is cleared with it so chips never show a
    // previous item's chances.
    if(!ReferenceEquals(item,_gainsFor)){_gainsFor=item;GainsCache.Clear();Chance.Clear();
      Plugin.Guard(ref _broken,Part,()=>{
        if(_rune){
          Disenchant.Returns(item,out var ore,out var amount,out var dust);
          Gain(ore,amount);Gain("PT_DivineAzuriteDust",dust);
          return;
        }
        foreach(var r in _returns(item,recipe)){
          // The chance is looked up only for entries that have an extra per-amount count. An entry
          // with amount 0 is still kept when it has a chance, so it shows as "+0" with its chance.
          float chance=r.chancePerAmount>0?CraftSalvage.ReturnChance(r.prefab.name):0f;
          if(r.amount<=0&&chance<=0)continue;
          GainsCache.Add(new KeyValuePair<ItemDrop,int>(r.prefab,r.amount));
          // Keyed by the shared item name, which is the name GainPostfix receives.
          if(chance>0)Chance[r.prefab.m_itemData.m_shared.m_name]=new KeyValuePair<int,float>(r.chancePerAmount,chance);
        }
      },StopPending);}
    into.AddRange(GainsCache);
  }

  // Adds a gain by prefab name when there is any amount and the prefab exists.
  static void Gain(string prefab,int amount){var drop=amount>0?Kit.Drop(prefab):null;if(drop)GainsCache.Add(new KeyValuePair<ItemDrop,int>(drop,amount));}

  public override bool Take(Player player,ItemDrop.ItemData item,Recipe recipe){
    var window=InventoryGui.instance;
    if(_rune){
      // A cast starts only when none is pending and the timer is idle; setting the timer to 0
      // starts it. A second click during a cast does nothing.
      if(_pending==null&&window&&CraftState.CraftTimer(window)<0f){_pending=item;CraftState.CraftTimer(window)=0;}
      return false;           // the work runs when the cast finishes
    }
    Work(player,item);return false;
  }

  // The shared last step: PoV Skills' disenchant or salvage, then a refresh when it was done.
  internal static bool Work(Player p,ItemDrop.ItemData item){
    bool done=false;
    Plugin.Guard(ref _broken,Part,()=>{
      done=_rune?_disenchant(p,item):_salvage(p,p.GetInventory(),item);
    },StopPending);
    // Refreshed only on success, so a failed work leaves the list as it was.
    if(done)Refresh();
    return done;
  }

  // ------------------------------------------------------------------ state

  internal static bool Rune=>_rune;

  // Marks the view dirty and updates the crafting panel so the changed bag is read again.
  static void Refresh(){
    var window=InventoryGui.instance;if(!window)return;
    CraftView.Dirty=true;
    CraftState.UpdatePanel(window,false);
  }

  // PoV Skills' pacing of the disenchant cast over this frame's time.
  static void RecipePrefix(InventoryGui __instance,Player player,ref float dt){
    // Leaves dt alone for ordinary crafting and for a stopped cast.
    if(_pending==null||_broken||CraftState.CraftTimer(__instance)<0)return;
    float step=dt;
    // If the call fails, step keeps the frame's own dt.
    Plugin.Guard(ref _broken,Part,()=>step=_stepFor(__instance,player,Time.deltaTime,0.5f),StopPending);
    dt=step;
  }

  // When the cast finishes, the pending disenchant runs instead of the game's crafting.
  static bool CraftPrefix(Player player){
    if(_pending==null)return true;
    // _pending is cleared before Work so a failing or repeated call can never run the same
    // disenchant twice.
    var p=_pending;_pending=null;
    // Returning false skips the game's DoCrafting for this cast.
    Work(player,p);return false;
  }

  // ------------------------------------------------------------------ look

  // Each gain chip shows its count, and for a salvage entry with a recovery chance also the
  // extra amount and the chance, then is laid out again by SeneaL's chip.
  static void GainPostfix(ReqChip __instance,string name,int amount){
    if(_broken)return;
    Plugin.Guard(ref _broken,Part,()=>{
      var count=_chipCount(__instance);
      string text="+"+amount;
      // The chance text is added only while this tab serves SeneaL's own list or our page exists,
      // never at the rune table.
      if(Chance.Count>0&&!_rune&&Chance.TryGetValue(name,out var node)&&(Mine&&Recycling.Own||PageView!=null))
        text+="  (+"+node.Key+" at "+Mathf.RoundToInt(node.Value*100f)+"% each)";
      // Leaving unchanged text alone avoids laying the chip out again on every call.
      if(count.text==text)return;
      count.text=text;_chipLayout(__instance,_chipTextX(__instance));
    },StopPending);
  }

  // Whether SeneaL's recycling is served by this tab.
  static bool Mine=>!_broken&&Recycling.Provider is SalvageTab&&Recycling.Native;

  static void TickStep(CraftView view){
    if(_broken)return;
    Plugin.Guard(ref _broken,Part,()=>Step(view),StopPending);
  }

  // Runs every frame while SeneaL's window is drawing. Tracks whether the station is the rune
  // carver table, and drops a pending disenchant when its cast stopped, the station changed,
  // the list is not ours or another item is selected.
  static void Step(CraftView view){
    var p=Player.m_localPlayer;
    var c=p?p.GetCurrentCraftingStation():null;
    bool rune=c&&RuneCarverTable.Is(c);
    if(_pending!=null){
      var window=InventoryGui.instance;
      bool making=window&&CraftState.CraftTimer(window)>=0;
      // Any one of these drops the disenchant: the cast ended, the station is no longer the rune
      // carver table, the list is not ours, or the selection moved to another item.
      if(!making||!rune||!Recycling.Own||!ReferenceEquals(CraftState.ItemOf(CraftState.Selected(window)),_pending)){
        _pending=null;
        // Setting the timer to -1 stops a cast that is still running.
        if(making)CraftState.CraftTimer(window)=-1;
      }
    }
    // Work only happens when the station kind changes.
    if(rune==_rune)return;
    _rune=rune;
    // Clearing the view's language guard makes it read the words again, since every salvage word
    // depends on _rune.
    _lang(view)=null;
  }

  // SeneaL's recycle words, swapped for salvage or disenchant ones while the tab is ours.
  static void TextPostfix(string key,ref string __result){
    if(_broken)return;string s=null;
    Plugin.Guard(ref _broken,Part,()=>{
      if(!Mine)return;
      // The empty-list words are replaced only when the list shown is ours.
      if(key=="NoRecipes"||key=="NoRecipesHint"){if(!Recycling.Own)return;}   // own list only
      s=Word(key);
    },StopPending);
    if(s!=null)__result=s;
  }

  // One word per key, through PoV Skills' translations where it has them.
  internal static string Word(string key){switch(key){
    case "TabRecycle":return _rune?L.Id("ui.disenchant.tab","Disenchant"):L.Id("ui.salvage.tab","Salvage");
    case "RecycleBtn":return _rune?L.Id("ui.disenchant.button","Disenchant"):L.Id("ui.salvage.button","Salvage");
    case "RecyclingNow":return _rune?"Disenchanting…":"Salvaging…";
    case "RecycleGives":return _rune?L.Id("ui.disenchant.returns","Disenchanting returns:"):L.Id("ui.salvage.returns","Salvaging returns:");
    case "RecycleWhole":return _rune?"Disenchant into dust":"Salvage into materials";
    case "GroupCanRecycle":return _rune?"Ready to disenchant":"Ready to salvage";
    case "RecycleConfirm":return "Destroy socketed sigils?";
    // Shows _sigils from the last Sigils call, so Sigils must run for this item before the
    // question is asked; NeedsPostfix does that.
    case "RecycleAsk":return string.Format(L.Id("ui.disenchant.sigils","Socketed sigils are destroyed and cannot be recovered ({0})"),_sigils);
    case "NoRecipes":return _rune?"Nothing to disenchant":"Nothing to salvage";
    case "PageEmpty":case "NoRecipesHint":return _rune
      ?L.Id("ui.disenchant.empty","Nothing to disenchant: items of magic rarity or better that lie in the bag (not worn, not on the hotbar) appear here.")
      :L.Id("ui.salvage.empty","Nothing to salvage here: items made at this station that lie in the bag (not worn, not on the hotbar) appear here.");
    default:return null;
  }}

  // A disenchant asks for confirmation when the piece carries socketed sigils.
  static void NeedsPostfix(ItemDrop.ItemData item,ref bool __result){
    // A confirmation already asked for by someone else is kept. Only a disenchant at the rune
    // table adds one.
    if(__result||!_rune||item==null||!Mine)return;
    __result=Sigils(item)>0;
  }

  internal static int Sigils(ItemDrop.ItemData item){
    // Empty or null socket entries are open slots and are not counted. If a read fails, the
    // warning is logged and the count reached so far is kept.
    int n=0;try{foreach(var s in ItemSockets.Contents(item))if(!string.IsNullOrEmpty(s))n++;}
    catch(Exception ex){Plugin.Log.LogWarning("Disenchant: socketed sigils could not be read: "+ex.Message);}
    _sigils=n;return n;
  }

  static void PanelPostfix(){if(!_broken)Plugin.Guard(ref _broken,Part,HidePovTab,StopPending);}
}
}
