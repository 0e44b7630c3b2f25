// Media queries for the components (SxSettingsContainer's narrow mode): whether the window matches one now.
export function matches(query) {
    return window.matchMedia(query).matches;
}
