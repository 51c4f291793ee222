/*
 * Registers the application's services, views and factories in one Zenject container. A single
 * Canvas prefab is created at startup, and several screen controllers and GUI parts are found by
 * searching its children rather than being created separately. Most services are single instances,
 * and a few are marked NonLazy so they exist as soon as the container starts. The remaining
 * bindings are placeholder factories: each one hands its call to a custom IFactory that
 * instantiates objects through the container, so the new objects receive their injected
 * dependencies.
 */
using SmartLocalization;
using SytaRen.Audio;
using SytaRen.Books;
using SytaRen.DI.Factories;
using SytaRen.EyeTracking;
using SytaRen.EyeTracking.Tobii;
using SytaRen.Extensions;
using SytaRen.Help;
using SytaRen.Loading;
using SytaRen.Reports;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Wizard;
using SytaRen.Services;
using SytaRen.Table;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.Session;
using SytaRen.Unity;
using SytaRen.Web;
using Newtonsoft.Json;
using System.Globalization;
using Assets.Scripts.Extensions;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using TransferModelBookInfo = SytaRen.TransferModel.Book.BookInfo;
using BookLayout = SytaRen.TransferModel.Book.BookLayout;

namespace SytaRen.DI
{
    using Zenject;

    public class DRASATORInstaller : Installer<DRASATORInstaller>
    {
        public override void InstallBindings()
        {
            // NonLazy makes this object on its own new GameObject when the container starts, not
            // on first request.
            Container.Bind<DRASATORRaygun>().FromNewComponentOnNewGameObject().AsSingle().NonLazy();
            
            // The Canvas prefab is loaded from Resources and created at startup; every binding
            // below that uses FromResolveGetter<Canvas> looks for its component inside this single
            // instance.
            Container.Bind<Canvas>().FromComponentInNewPrefabResource("Instantiate/Services/Canvas").AsSingle().NonLazy();
            Container.Bind<LanguageManager>().FromNewComponentOnRoot().AsSingle();
            // Only the interfaces of ScreenController are bound, not the class itself. The
            // instance is the ScreenController subclass found among the Canvas descendants, so the
            // Canvas prefab must contain one.
            Container.BindInterfacesTo<ScreenController>().FromResolveGetter<Canvas, ScreenController>(c => c.gameObject.GetSubclassComponentInDescendants<ScreenController>()).AsSingle();

            Container.Bind<ILoginManager>().To<LoginManager>().FromNewComponentOnNewGameObject().AsSingle();
            Container.Bind<Configuration>().FromNew().AsSingle();
            Container.Bind<UnityDebug>().FromNew().AsSingle();
            Container.Bind<IUnityRunner>().To<UnityRunner>().FromNewComponentOnNewGameObject().AsSingle();
            // EventManager comes from its own prefab, and the EventSystem binding below reads a
            // component from that same GameObject.
            Container.Bind<EventManager>().FromComponentInNewPrefabResource("Instantiate/Services/EventManager").AsSingle();

            Container.Bind<IBookWordHighlighter>().To<BookWordHighlighter>().FromScriptableObjectResource("Instantiate/Services/BookWordHighlighter").AsSingle();

            // The EventSystem is taken from the EventManager prefab instead of being created.
            // NonLazy forces that prefab to be created at startup.
            Container.Bind<EventSystem>().FromResolveGetter<EventManager>(e => e.GetComponent<EventSystem>()).AsSingle().NonLazy();
            Container.Bind<IWordHighlightEngine>().To<WordHighlightEngine>().AsSingle();

            // These are transient getters, so each resolve reads the current Configuration field
            // again instead of keeping the first value it saw.
            Container.Bind<JsonSerializerSettings>().FromResolveGetter<Configuration>(c => c.JSON_SETTINGS).AsTransient();
            Container.Bind<CultureInfo>().FromResolveGetter<Configuration>(c => c.LANGUAGE_CULTURE).AsTransient();

            // Each call to HttpConnection.Factory.Create passes a string into a new
            // HttpConnection; nothing here caches these connections.
            Container.BindFactory<string, HttpConnection, HttpConnection.Factory>().FromNew();
            Container.BindInterfacesAndSelfTo<DRASATORHttpConnection>().FromNew().AsSingle();
            Container.BindInterfacesAndSelfTo<RequestFileCacheManager>().FromNew().AsSingle();
            Container.Bind<FileCacheSender>().FromNew().AsSingle();

            // This binding is the same as binding DRASATORServer to itself as a single instance.
            Container.Bind<DRASATORServer>().To<DRASATORServer>().AsSingle();
            // IServerAPI resolves to ServerCache while DRASATORServer stays bindable as itself.
            Container.Bind<IServerAPI>().To<ServerCache>().AsSingle();
            
            Container.BindFactory<HttpBuilder, HttpBuilder.Factory>().FromNew();

            Container.BindInterfacesTo<ExceptionLogger>().AsSingle();

            // Each call builds a new ServerImageResolver from the given book info and layout.
            Container.BindFactory<TransferModelBookInfo, BookLayout, ServerImageResolver,
                ServerImageResolver.Factory>().FromNew();
            Container.BindFactory<string, MarkdownText, MarkdownTextFactory>()
                .FromFactory<MarkdownTextFactory.Custom>();
            Container.BindFactory<string, MarkdownImage, MarkdownImageFactory>()
                .FromFactory<MarkdownImageFactory.Custom>();

            Container.Bind<NavigationController>().FromNewComponentOnNewGameObject().AsSingle().NonLazy();

            Container.BindInterfacesAndSelfTo<SessionRecorder>().FromNew().AsSingle();

            Container.Bind<IAudioCapture>().To<UnityAudioCapture>().FromNewComponentOnNewGameObject().AsSingle();

            Container.BindFactory<ComponentType, ReportComponentView, ReportComponentFactory>()
                .FromFactory<ReportComponentFactory.Custom>();

            Container.BindFactory<ReportElementType, ReportElementView, ReportElementFactory>()
                .FromFactory<ReportElementFactory.Custom>();

            Container.Bind<IAudioClipLibrary>().To<AudioClipLibrary>().FromComponentInNewPrefabResource("Instantiate/Services/AudioClipLibrary").AsSingle();
            // Both book factories use the same BookFactory class, which implements one IFactory
            // per input type: a string gives a thin book, and bytes give a full book.
            Container.BindFactory<string, TransferModelBookInfo, DrasatorThinBook, BookFactory.Thin>().FromFactory<BookFactory>();
            Container.BindFactory<byte[], TransferModelBookInfo, DrasatorBook, BookFactory.Zip>().FromFactory<BookFactory>();
            Container.BindFactory<SytaRen.TransferModel.Planning.ReadingHelpType, ReadingHelp, ReadingHelpFactory>().FromFactory<ReadingHelpFactory.Custom>();

            Container.BindFactory<TransferModelBookInfo, bool, bool, BookItem, BookItemFactory>()
                .FromFactory<BookItemFactory.Custom>();

            Container.BindResourceFactory<GuiAttention>();
            Container.BindResourceFactory<GuiAttentionGroup>();
            // These eye-tracking objects each get their own new GameObject. They are single
            // instances and are created only when first resolved.
            Container.Bind<GazeHandler>().FromNewComponentOnNewGameObject().AsSingle();
            Container.Bind<Tracking>().FromNewComponentOnNewGameObject().AsSingle();
            Container.Bind<TrackingQuality>().FromNewComponentOnNewGameObject().AsSingle();
            // The tracker type passed to the factory decides which implementation is built; see
            // EyeTrackerFactory.Custom.
            Container.BindFactory<EyeTrackerType, IEyeTracker, EyeTrackerFactory>().FromFactory<EyeTrackerFactory.Custom>();

            Container.Bind<ApplicationSetup>().FromNewComponentOnNewGameObject().AsSingle().NonLazy();

            // GuiLoading is found in the Canvas children and bound to its own type and all its
            // interfaces. NonLazy makes it resolve at startup.
            Container.BindInterfacesAndSelfTo<GuiLoading>().FromResolveGetter<Canvas, GuiLoading>(c => c.gameObject.GetSubclassComponentInDescendants<GuiLoading>()).AsSingle().NonLazy();
            Container.BindFactory<string, LoadingTask, LoadingTask.Factory>().FromNew();

            // GuiScreens
            Container.Bind<GuiMenu>().FromResolveGetter<Canvas>(c => c.gameObject.GetSubclassComponentInDescendants<GuiMenu>())
                .AsSingle();
            Container.Bind<GuiHeadbox>()
                .FromResolveGetter<Canvas>(c => c.gameObject.GetSubclassComponentInDescendants<GuiHeadbox>()).AsSingle();

            Container.Bind<IToast>().To<Toast>()
                .FromResolveGetter<Canvas>(
                    c => c.gameObject.GetSubclassComponentInDescendants<Toast>()).AsSingle();

            // Screens are created by Type. The factory loads a prefab named after the type's short
            // name.
            Container.BindFactory<Type, IGuiScreen, GuiScreenFactory>().FromFactory<GuiScreenFactory.Custom>();

            Container.BindFactory<GuiWizard.WizComponentType, GameObject, WizardComponentFactory>()
                .FromFactory<WizardComponentFactory.Custom>();

            // The login mode prefab is chosen by the DataSource value's name.
            Container.BindFactory<DataSource, ILoginMode, LoginModeFactory>().FromFactory<LoginModeFactory.Custom>();
            Container.BindFactory<GameObject, MarkdownTrigger, MarkdownTrigger.Factory>()
                .FromFactory<MarkdownTrigger.Factory.Custom>();
            Container.BindFactory<TableView, ReportTableController, ReportTableController.Factory>()
                .FromFactory<ReportTableController.Factory.Custom>();
            Container.BindFactory<MultiGraphPoint, MultiGraphPoint.Factory>()
                .FromFactory<MultiGraphPoint.Factory.Custom>();

            Container.BindFactory<SessionInfo, IEnumerable<SessionInfo>, GuiSessionDetailsRow, GuiSessionDetailsRow.Factory>()
                .FromFactory<GuiSessionDetailsRow.Factory.Custom>();

            Container.BindFactory<GuiReadingDetailsRow, GuiReadingDetailsRow.Factory>()
                .FromFactory<GuiReadingDetailsRow.Factory.Custom>();

            Container.BindFactory<GuiReportDetailsRow, GuiReportDetailsRow.Factory>()
                .FromFactory<GuiReportDetailsRow.Factory.Custom>();

            Container.Bind<ReportExporter>().FromNew().AsSingle();
            Container.Bind<CanvasExporter>().FromComponentInNewPrefabResource("Instantiate/Services/CanvasExporter").AsSingle();
            Container.Bind<WordLayoutGroup>().FromNew().AsSingle();
            Container.Bind<UIHelpManager>().FromNew().AsSingle();
            Container.BindFactory<Page, Page.Factory>().FromFactory<Page.Factory.Custom>();
            Container.BindFactory<Word, Word.Factory>().FromFactory<Word.Factory.Custom>();
            // The single IMeasurer is built once by the same custom factory that builds Word
            // objects.
            Container.Bind<IMeasurer>().FromFactory<Word.Factory.Custom>().AsSingle();
            // Each call creates a new PageLoader for the given RectTransform.
            Container.BindFactory<RectTransform, PageLoader, PageLoader.Factory>()
                .FromFactory<PageLoader.Factory.Custom>();
        }
    }
}
