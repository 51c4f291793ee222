using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NSubstitute;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Wizard;
using SytaRen.Web;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Test.Tests.Wizards
{
    /// <summary>
    /// The program as the wizards run in it: the loading overlay, the NavigationController that
    /// opens them, and the screen stack and toast of the Canvas prefab as substitutes. The shown
    /// wizard is made as GuiWizard.Initialize makes it, minus the prefabs: each configured component
    /// becomes the plain engine component its prefab carries, under its key. Tables, book selectors,
    /// help toggles, search fields and book panels live in prefabs that are not shipped, so those
    /// keys stay unset.
    /// </summary>
    internal sealed class WizardProgram : IDisposable
    {
        public TestProgram Program { get; }
        public IScreenController Screens { get; }
        public IToast Toast { get; }
        public IServerAPI Server => Program.Resolve<IServerAPI>();
        public EventManager Events => Program.Resolve<EventManager>();

        /// <summary>The config of the last wizard the program asked to show.</summary>
        public GuiWizard.Config Shown { get; private set; }

        /// <summary>How often the program stepped back (the screen stack is a substitute).</summary>
        public int Backs { get; private set; }

        /// <summary>
        /// started: a program already started with its loading overlay, substitutes for the screen
        /// stack and toast, and its roots (ServerProgram.Start; with navigation where the job opens
        /// its wizard through NavigationController). Without one, the program is made here, with
        /// TestInstaller's substitute server.
        /// </summary>
        public WizardProgram(TestProgram started = null)
        {
            Program = started ?? new TestProgram();
            if (started == null)
            {
                Program.AddLoadingOverlay();
                var screens = Substitute.For<IScreenController>();
                Program.Container.Rebind<IScreenController>().FromInstance(screens);
                Program.Container.Rebind<IScreenInfo>().FromInstance(screens);
                Program.Container.Rebind<IToast>().FromInstance(Substitute.For<IToast>());
                Program.Resolve<NavigationController>();
            }
            Screens = Program.Resolve<IScreenController>();
            Toast = Program.Resolve<IToast>();
            Events.SubscribeTo<GuiWizard.Config>(EventManager.Event.OnShowWizard, (source, config) => Shown = config);
            Events.SubscribeTo(EventManager.Event.OnBack, () => Backs++);
            Program.Frames();
        }

        /// <summary>Raises the event, runs the loading tasks it starts and returns the wizard then shown.</summary>
        public GuiWizard.Config Open(EventManager.Event e, object payload = null)
        {
            Shown = null;
            Events.TriggerEvent(e, null, payload);
            Program.RunUntil(() => Shown != null, 60);
            return Shown;
        }

        public GuiWizard Build(GuiWizard.Config config, int tabs = int.MaxValue)
        {
            var screen = new GameObject("GuiWizard");
            screen.SetActive(false);
            var wizard = Program.Container.InstantiateComponent<GuiWizard>(screen);
            wizard.components = new Dictionary<string, GameObject>();
            var content = new GameObject("Content");
            var all = config.Tabs.Take(tabs).SelectMany(t => t.Components.Concat(t.SideComponentsLeft).Concat(t.SideComponentsRight));
            foreach (var component in all.SelectMany(row => row))
            {
                var go = Create(component.Type);
                if (go != null)
                {
                    go.name = component.Key;
                    go.transform.SetParent(content.transform, false);
                    wizard.components.Add(component.Key, go);
                }
            }
            return wizard;
        }

        public void Dispose() => Program.Dispose();

        private GameObject Create(GuiWizard.WizComponentType type)
        {
            var go = new GameObject();
            switch (type)
            {
                case GuiWizard.WizComponentType.Header:
                case GuiWizard.WizComponentType.Hint:
                    go.AddComponent<TextMeshProUGUI>();
                    break;
                case GuiWizard.WizComponentType.Input:
                case GuiWizard.WizComponentType.InputMultiLine:
                    go.AddComponent<TMP_InputField>().placeholder = Label(go);
                    break;
                case GuiWizard.WizComponentType.Toggle:
                    go.AddComponent<Toggle>();
                    Label(go);
                    break;
                case GuiWizard.WizComponentType.Button:
                    go.AddComponent<Button>();
                    Label(go);
                    break;
                case GuiWizard.WizComponentType.Dropdown:
                    go.AddComponent<TMP_Dropdown>();
                    break;
                case GuiWizard.WizComponentType.Spinner:
                    var spinner = go.AddComponent<Spinner>();
                    SetField(spinner, "label", Label(go));
                    SetField(spinner, "increment", go.AddComponent<Button>());
                    SetField(spinner, "decrement", new GameObject().AddComponent<Button>());
                    break;
                case GuiWizard.WizComponentType.Switch:
                    var option = new GameObject("Option").AddComponent<Toggle>();
                    option.transform.SetParent(go.transform, false);
                    Label(option.gameObject);
                    SetField(go.AddComponent<Switch>(), "firstToggle", option);
                    break;
                case GuiWizard.WizComponentType.DateSelector:
                    var date = Program.Container.InstantiateComponent<DateSelector>(go);
                    SetField(date, "label", Label(go));
                    foreach (var part in new[] { "ddDay", "ddMonth", "ddYear" })
                    {
                        SetField(date, part, new GameObject(part).AddComponent<TMP_Dropdown>());
                    }
                    break;
                default:
                    UnityEngine.Object.Destroy(go);
                    return null;
            }
            return go;
        }

        private static TMP_Text Label(GameObject parent)
        {
            var label = new GameObject("Label").AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(parent.transform, false);
            return label;
        }

        private static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
    }
}
