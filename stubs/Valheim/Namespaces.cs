class __Placeholder {}
